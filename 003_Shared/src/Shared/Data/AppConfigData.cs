/*
 * Holds application settings that map to JSON. Each property is bound to a camelCase key by its
 * JsonProperty attribute, and nested objects hold the server environment and the connectivity
 * check. Nullable ints stay null when their key is absent, so callers can tell an unset value from
 * zero. ToString serializes the whole object back through the same mappings.
 */
using System;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
///   Represents a data-only object for AppConfigData.
/// </summary>
public class AppConfigData : IAppConfigData
{
    /// <summary>
    ///   The default session record receipt timeout, in hours.
    /// </summary>
    public const int DefaultSessionRecordReceiptTimeout = 24;

    #region JsonProperty Properties

    /// <inheritdoc />
    [JsonProperty(PropertyName = "azureId")]
    public string AzureId { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "minAvailableStorage")]
    public int? MinAvailableStorage { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "maxQueueDepth")]
    public int? MaxQueueDepth { get; set; }

    /// <summary>
    /// Starts at 6, so a payload without complianceFreq keeps that value. Under Newtonsoft's
    /// default settings, an explicit null in the JSON replaces it with null.
    /// </summary>
    [JsonProperty(PropertyName = "complianceFreq")]
    public int? ComplianceFreq { get; set; } = 6;

    [JsonProperty(PropertyName = "pairingTimeout")]
    public int? PairingTimeout { get; set; }

    [JsonProperty(PropertyName = "activationCodeLength")]
    public int? ActivationCodeLength { get; set; }


    /// <inheritdoc />
    [JsonProperty(PropertyName = "environment")]
    public ServerEnvironmentData ServerEnvironmentData { get; set; }

    [JsonProperty(PropertyName = "connectivityCheckConfig")]
    public ConnectivityCheckConfig ConnectivityCheckConfig { get; set; }

    [JsonProperty(PropertyName = "batteryOptimizationRedisplayInterval")]
    public int? BatteryOptimizationRedisplayInterval { get; set; }

    [JsonProperty(PropertyName = "jurisdiction")]
    public string Jurisdiction { get; set; }

    /// <summary>
    /// Defaults to PREM when the key is missing, in the same way ComplianceFreq keeps its default.
    /// </summary>
    [JsonProperty(PropertyName = "serverRegion")]
    public string ServerRegion { get; set; } = "PREM";

    #endregion JsonProperty Properties

    /// <summary>
    /// A convenient <see cref="System.Object.ToString" /> method.
    /// </summary>
    /// <returns>A string representation of this object.</returns>
    public override string ToString()
    {
        // Writes the runtime type name, as in Cytebex.Shared.Data.AppConfigData={...}, followed by
        // one-line JSON that uses the attribute names. Nested objects are inlined, and null
        // properties are written as null.
        return $"{GetType()}=" + Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}

public class ConnectivityCheckConfig
{

    [JsonProperty("connectivityCheckURI")]
    public Uri ConnectivityCheckUri { get; set; }
}
