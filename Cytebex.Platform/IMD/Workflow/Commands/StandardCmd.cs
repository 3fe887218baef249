/*
 * Command carrying a request type byte, a payload byte array, an optional header label and an
 * AllowUndefined flag, each set once by the constructor and exposed through get-only properties.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands;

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
