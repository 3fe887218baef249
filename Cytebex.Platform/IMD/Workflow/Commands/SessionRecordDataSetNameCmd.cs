/*
 * Command holding a snapshot identifier; the command factory passes the instruction's raw payload
 * string in here unchanged.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands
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
