/*
 * Read failure exception; with no access modifier the class is internal, so code in other
 * assemblies can catch it only as WorkflowExecutionException.
 */
namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Read Failure Exception
    /// </summary>
    class ReadFailureException : WorkflowExecutionException
    {
        public ReadFailureException(string message) : base(message)
        {
        }

        public ReadFailureException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
