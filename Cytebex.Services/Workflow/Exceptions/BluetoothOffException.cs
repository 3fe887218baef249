/*
 * Workflow execution exception that takes only a message; handlers of the base type catch it.
 */
using Cytebex.Services.Workflow.Execution;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class BluetoothOffException : WorkflowExecutionException
    {
        public BluetoothOffException(string message) : base(message)
        {
        }
    }
}
