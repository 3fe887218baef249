/*
 * Byte status codes numbered 0–9, plus two single-value enums for specific failure codes.
 */
namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    public enum ResponseStatus : byte
    {
        Completed = 0,
        InvalidState = 1,
        Rejected = 2,
        Failed = 3,
        Aborted = 4,
        Pending = 5,
        OutOfSequence = 6,
        Malformed = 7,
        FailedCommandCollision = 8,
        FailedNoCommandOngoing = 9
    }

    /// <summary>
    /// Method result code 2 marks an illegal method.
    /// </summary>
    public enum MethodResultEnum : byte
    {
        IllegalMethod = 2
    }

    /// <summary>
    /// Attribute failure code 1 marks an illegal id.
    /// </summary>
    public enum AttributeFailureCode : byte
    {
        IllegalId = 1
    }
}
