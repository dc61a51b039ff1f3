/*
 * Pairs a relationship key with a signed IMD identity record, both set only in the constructor.
 */
namespace Cytebex.Platform.IMD.Communication;

public class SecureConnectedArgs
{
    public SecureConnectedArgs(string relationshipKey, byte[] signedImdIdentityRecord)
    {
        RelationshipKey = relationshipKey;
        SignedImdIdentityRecord = signedImdIdentityRecord;
    }

    public string RelationshipKey { get; }
    public byte[] SignedImdIdentityRecord { get; }
    /// <summary>
    /// Never assigned, so it is always null.
    /// </summary>
    public string SignedIdentityRecord { get; }
}
