/*
 * Derives directly from Exception, so handlers for WorkflowExecutionException do not catch it.
 */
using System;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class ScriptExecutionException : Exception
    {
        public ScriptExecutionException(string message) : base(message)
        {
        }

        public ScriptExecutionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
