/*
 * Write failure, a WorkflowExecutionException subtype that can wrap the underlying exception as
 * its inner exception.
 */
namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Write Failure Exception
    /// </summary>
    public class WriteFailureException : WorkflowExecutionException
    {
        public WriteFailureException(string message) : base(message)
        {
        }

        public WriteFailureException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
