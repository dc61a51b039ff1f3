/*
 * Abort-last-command failure; as a WorkflowExecutionException subtype, handlers of that base type
 * catch it, with or without an inner exception.
 */
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Abort last command failure
    /// </summary>
    public class AbortLastCommandException : WorkflowExecutionException
    {
        public AbortLastCommandException(string message) : base(message)
        {
        }

        public AbortLastCommandException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
