/*
 * Response codes as bytes from 0x60: Execute is 0x62 and Abort 0x63, not the request values.
 */
namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    public enum ResponseType : byte
    {
        Get = 0x60,
        Set,
        Execute,
        Abort
    }
}
