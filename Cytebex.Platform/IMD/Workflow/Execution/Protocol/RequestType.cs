/*
 * Request codes as bytes, starting at 0x60 and counting up: GetObject is 0x61 and Abort is 0x65.
 */
namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    public enum RequestType : byte
    {
        GetAttribute = 0x60,
        GetObject,
        SetAttribute,
        SetAttributeMask,
        Execute,
        Abort
    }
}
