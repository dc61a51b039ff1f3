using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Data;
using AbtBleCommProxy;

namespace Cytebex.Platform.IMD.Communication;

/// <summary>
///     Contains data needed for connection to ICM.
/// </summary>
public sealed class ConnectionConfiguration
{
    /// <summary>
    ///     Indicates connection can occur, but it has no known timeout
    /// </summary>
    public static readonly int NoTimeout = ConnectionSetup.NO_TIMEOUT;

    /// <summary>
    ///     Constructs ConnectionConfiguration.
    /// </summary>
    /// <param name="connectionDuration">Duration in seconds of connection to ICM.</param>
    /// <param name="reconnectTimeout">Period in seconds ICM may wait for connection to be restored.</param>
    /// <param name="publicIdentityRecord">Public identity record.</param>
    /// <param name="relationshipKey">Relationship key.</param>
    /// <param name="bondCredentials">The bond credentials.</param>
    /// <param name="privateKey">Private key.</param>
    public ConnectionConfiguration(int connectionDuration, int reconnectTimeout, byte[]? publicIdentityRecord = null,
        byte[]? relationshipKey = null, byte[]? bondCredentials = null, byte[]? privateKey = null)
    {
        ConnectionDuration = connectionDuration;
        ReconnectTimeout = reconnectTimeout;
        PublicIdentityRecord = publicIdentityRecord;
        RelationshipKey = relationshipKey;
        BondCredentials = bondCredentials;
        PrivateKey = privateKey;
    }

    /// <summary>
    ///     Gets the connection duration of this configuration.
    /// </summary>
    /// <value>amount of time in second the radio is activated.</value>
    public int ConnectionDuration { get; }

    /// <summary>
    ///     Gets the reconnect timeout of this configuration.
    /// </summary>
    /// <value>amount of time in seconds that the ICM must wait before it may connect again for a mid-activity connection loss.</value>
    public int ReconnectTimeout { get; }

    /// <summary>
    ///     Gets the public identity record. Used for ICM2 Lea connections.
    /// </summary>
    /// <value>The public identity record.</value>
    public byte[]? PublicIdentityRecord { get; }

    /// <summary>
    ///     Gets the relationship key. Used for ICM2 Lea connections.
    /// </summary>
    /// <value>The relationship key.</value>
    public byte[]? RelationshipKey { get; }

    /// <summary>
    ///     Gets the bond credentials. Used for ICM2 Lea bonding connections.
    /// </summary>
    /// <value>The bond credentials.</value>
    public byte[]? BondCredentials { get; }

    /// <summary>
    ///     Gets the private key. Used for ICM2 Lea bonding connections.
    /// </summary>
    /// <value>The private key.</value>
    public byte[]? PrivateKey { get; }

    public override string ToString()
    {
        // Key material stays out of logs: only the public identity record is printed, and the
        // three keys show only whether they are present.
        return
            $"ConnectionConfiguration [ConnectionDuration={ConnectionDuration} " +
            $"ReconnectTimeout={ReconnectTimeout} " +
            $"PublicIdentity='{PublicIdentityRecord?.Base64Encode()}' " +
            $"RelationshipKeyAvailable='{RelationshipKey?.Base64Encode() != null}' " +
            $"BondCredentialsAvailable='{BondCredentials?.Base64Encode() != null}' " +
            $"PrivateKeyAvailable='{PrivateKey?.Base64Encode() != null}']";
    }

    /// <summary>
    ///     Determines if this object represents a valid configuration.
    /// </summary>
    /// <returns>True if yes, false otherwise.</returns>
    public bool IsValidConfiguration()
    {
        // The device type comes from the registered IDevice, so the same object can be valid or
        // invalid depending on the current device.
        var device = ServiceUtil.Get<IDevice>();
        // A positive ConnectionDuration is always required. For ICM, the normal and bonding checks
        // are exact opposites on BondCredentials, so any key combination passes. ICM2 needs one of
        // the V2 key sets. Any other device type is invalid.
        return ConnectionDuration > 0 &&
               (device.ImplantableDeviceType == ImplantableDeviceType.ICM
                   ? IsNormalConfiguration() || IsBondingConfiguration()
                   : device.ImplantableDeviceType == ImplantableDeviceType.ICM2 &&
                     (IsNormalConfigurationV2() || IsBondingConfigurationV2()));
    }

    /// <summary>
    ///     Determines if this object represents an ICM configuration .
    /// </summary>
    /// <returns>If configuration object has bond credential field not set</returns>
    public bool IsNormalConfiguration()
    {
        return BondCredentials == null;
    }

    /// <summary>
    ///     Determines if this object represents an ICM configuration for bonding.
    /// </summary>
    /// <returns>If configuration object has bond credential field set with not null value</returns>
    public bool IsBondingConfiguration()
    {
        return BondCredentials != null;
    }

    /// <summary>
    /// Needs the identity record and relationship key. BondCredentials and PrivateKey are not
    /// consulted here.
    /// </summary>
    public bool IsNormalConfigurationV2()
    {
        return PublicIdentityRecord != null && RelationshipKey != null;
    }

    /// <summary>
    /// Needs the identity record, bond credentials and private key. RelationshipKey is not
    /// consulted here.
    /// </summary>
    public bool IsBondingConfigurationV2()
    {
        return PublicIdentityRecord != null && BondCredentials != null && PrivateKey != null;
    }
}
