/*
 * Holds the endpoint strings and related values for one server environment. Each is mapped to a
 * camelCase JSON key and stored as a plain string with no parsing or validation, so a missing key
 * is simply null. ToString writes the object as compact JSON without the type-name prefix that
 * AppConfigData adds. The object appears inlined under the environment key when AppConfigData
 * prints itself.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
///   Represents a data-only object for server environment data.
/// </summary>
public class ServerEnvironmentData : IServerEnvironmentData
{
    #region JsonProperty Properties

    /// <inheritdoc />
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "url")]
    public string Url { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "publicToken")]
    public string PublicToken { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "validate")]
    public string Validate { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "activationCode")]
    public string ActivationCode { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "fileUpload")]
    public string FileUpload { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "legacyUrl")]
    public string LegacyUrl { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "upgrade")]
    public string Upgrade { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "legacyFileUpload")]
    public string LegacyFileUpload { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "legacyHeartbeat")]
    public string LegacyHeartbeat { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "secureUrl")]
    public string SecureUrl { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "secureUrlPinning")]
    public string SecureUrlPinning { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "legacyPinning")]
    public string LegacyPinning { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "postBondingLogUpload")]
    public string PostBondingLogUpload { get; set; }

    /// <inheritdoc />
    [JsonProperty(PropertyName = "pinning")]
    public string Pinning { get; set; }
    
    /// <inheritdoc />
    [JsonProperty(PropertyName = "certificateRefresh")]
    public string CertificateRefresh { get; set; }
    
    /// <summary>
    /// Like the other members, this is a string bound by its key name only. An absent key leaves it
    /// null, and ToString writes it as null.
    /// </summary>
    [JsonProperty(PropertyName = "certificateRefreshToken")]
    public string CertificateRefreshToken { get; set; }

    [JsonProperty(PropertyName = "pushNotificationTokenRefresh")]
    public string PushNotificationTokenRefresh { get; set; }

    #endregion JsonProperty Properties

    /// <inheritdoc />
    public override string ToString()
    {
        // Includes every property, nulls too, because JObject.FromObject uses the default
        // serializer settings.
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}
