/*
 * The outcome codes for a socket read; NotSet is 0 and is the default.
 */
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Communication
{
    public enum ReadResultCode
    {
        NotSet,
        Successful,
        Failed,
        Timeout,
        Aborted,
        InvalidMessageLength,
        CrcCorruption
    }
}
