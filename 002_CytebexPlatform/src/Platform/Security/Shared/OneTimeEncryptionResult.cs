namespace Cytebex.Platform.Security
{
    /// <summary>
    /// The result of an encryption with a one-time key, which is returned with it
    /// </summary>
    public class OneTimeEncryptionResult : EncryptionResult
    {
        public OneTimeEncryptionResult(byte[] encryptedBytes, byte[] key) : base(encryptedBytes)
        {
            Key = key;
        }

        public byte[] Key { get; }
    }
}
