/*
 * Common base for the read, write, decoding and abort failures, letting callers catch them all
 * with one handler.
 */
using System;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class WorkflowExecutionException : Exception
    {
        public WorkflowExecutionException(string message) : base(message)
        {
        }

        public WorkflowExecutionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
