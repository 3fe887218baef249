/*
 * Workflow execution exception subtype with an optional inner cause, so handlers of the base type
 * also catch it.
 */
using System;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class AbortLastCommandException : WorkflowExecutionException
    {
        public AbortLastCommandException(string message) : base(message)
        {
        }

        public AbortLastCommandException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
