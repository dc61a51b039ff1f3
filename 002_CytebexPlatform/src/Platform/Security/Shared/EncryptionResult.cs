namespace Cytebex.Platform.Security
{
    /// <summary>
    /// The result of an encryption: the encrypted bytes (IV prepended)
    /// </summary>
    public class EncryptionResult
    {
        public EncryptionResult(byte[] encryptedBytes)
        {
            EncryptedBytes = encryptedBytes;
        }

        public byte[] EncryptedBytes { get; }

        public bool IsValid()
        {
            return EncryptedBytes?.Length > 0;
        }
    }
}
