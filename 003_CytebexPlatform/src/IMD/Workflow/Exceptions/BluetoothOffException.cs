using Cytebex.Platform.IMD.Workflow.Execution;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Raised when Bluetooth is switched off during a workflow run.
    /// </summary>
    public class BluetoothOffException : WorkflowExecutionException
    {
        public BluetoothOffException(string message) : base(message)
        {
        }
    }
}
