namespace Cytebex.Platform.Security
{
    public class DecryptionException : Exception
    {
        public DecryptionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
