/*
 * A command that holds only a snapshot identifier string, which is set once when the object is
 * created.
 */
namespace Cytebex.Services.Workflow.Commands
{
	public class SessionRecordDataSetNameCmd : BaseCmd
	{
		public SessionRecordDataSetNameCmd(string snapshotIdentifier)
		{
			SnapshotIdentifier = snapshotIdentifier;
		}

		public string SnapshotIdentifier { get; }
	}
}
