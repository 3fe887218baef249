/*
 * An internal outcome for confirming a BLE session.
 */
namespace Cytebex.Platform.IMD.Workflow.Execution
{
    enum BleSessionConfirmationResult
    {
        Success,
        Failed,
        Error,
        ConnectionInterupted
    }
}
