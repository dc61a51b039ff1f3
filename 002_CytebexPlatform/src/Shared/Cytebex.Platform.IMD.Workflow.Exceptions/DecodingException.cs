/*
 * Thrown by DecodingProtocol.DecodeLength and DecodeObjectId when the message or start index
 * cannot be read; a WorkflowExecutionException subtype.
 */
namespace Cytebex.Platform.IMD.Workflow.Exceptions
{
    /// <summary>
    /// Decoding failure
    /// </summary>
    public class DecodingException : WorkflowExecutionException
    {
        public DecodingException(string message) : base(message)
        {
        }

        public DecodingException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
