using System;
using Cytebex.Platform.IMD.Workflow.Execution;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Raised when writing to the device fails during a workflow run.
    /// </summary>
    public class WriteFailureException : WorkflowExecutionException
    {
        public WriteFailureException(string message) : base(message)
        {
        }

        public WriteFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
