/*
 * An immutable command holding a request-type byte and payload bytes, plus an optional header
 * label and an AllowUndefined flag that defaults to false; the list and stored-value commands
 * produce these.
 */
namespace Cytebex.Services.Workflow.Commands
{
	public class StandardCmd : BaseCmd
	{
		public StandardCmd(byte requestType, byte[] payload, string headerLabel = null, bool allowUndefined = false)
		{
			RequestType = requestType;
			Payload = payload;
			HeaderLabel = headerLabel;
			AllowUndefined = allowUndefined;
		}

		public byte RequestType { get; }
		public byte[] Payload { get; }
		public string HeaderLabel { get; }
		public bool AllowUndefined { get; }
	}

}
