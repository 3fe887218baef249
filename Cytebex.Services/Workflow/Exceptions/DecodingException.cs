/*
 * Execution exception subtype with a message and an optional inner cause, catchable as
 * WorkflowExecutionException.
 */
using System;
using Cytebex.Services.Workflow.Execution;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class DecodingException : WorkflowExecutionException
    {
        public DecodingException(string message) : base(message)
        {
        }

        public DecodingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
