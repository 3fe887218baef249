/*
 * Derives directly from Exception, separate from the execution hierarchy, and takes a message with
 * an optional inner cause.
 */
using System;
using Cytebex.Services.Workflow.Execution;

namespace Cytebex.Services.Workflow.Exceptions
{

    public class WorkflowParsingException : Exception
    {
        public WorkflowParsingException(string message) : base(message)
        {
        }

        public WorkflowParsingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
