/*
 * Raised while loading scripts, for example by the command factory for an unknown CmdType; it is
 * outside the execution hierarchy.
 */
using System;

namespace Cytebex.Services.Workflow.Exceptions
{
    public class ScriptLoadingException : Exception
    {
        public ScriptLoadingException(string message) : base(message)
        {
        }

        public ScriptLoadingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
