namespace Cytebex.Platform.Security
{
    /// <summary>
    /// The result of an EC encryption: the random seed of the key derivation and the encrypted items
    /// </summary>
    public class EcEncryptionResult
    {
        public EcEncryptionResult(byte[] randomSeed, byte[][] encryptedData, byte[] relationshipKey)
        {
            RandomSeed = randomSeed;
            EncryptedData = encryptedData;
            RelationshipKey = relationshipKey;
        }

        public byte[] RandomSeed { get; }

        public byte[][] EncryptedData { get; }

        public byte[] RelationshipKey { get; }
    }
}
