/*
 * Execution exception subtype with an optional inner cause, catchable through the
 * WorkflowExecutionException base.
 */
using System;
using Cytebex.Services.Workflow.Execution;

namespace Cytebex.Services.Workflow.Exceptions
{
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
