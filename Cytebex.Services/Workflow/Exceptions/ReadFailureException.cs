/*
 * Internal execution exception subtype, visible only within its assembly, with a message and an
 * optional inner cause.
 */
using System;
using Cytebex.Services.Workflow.Execution;

namespace Cytebex.Services.Workflow.Exceptions
{
    internal class ReadFailureException : WorkflowExecutionException
    {
        public ReadFailureException(string message) : base(message)
        {
        }

        public ReadFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
