/*
 * Holds cloud connection settings read from and written to JSON: a registration URL and pinning
 * value, bearer tokens, server environment and instance names, record and credential identifiers,
 * a global endpoint with scope id, and an app version file URL. Newtonsoft maps each property to
 * the JSON key named in its JsonProperty attribute, so the wire name and the C# name can differ.
 * Properties marked Obsolete are still mapped, so their keys keep round-tripping through storage.
 * CloudConfigDataDAO persists an instance of this class through Properties<T>.
 */
using System;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

public class CloudConfigData : ICloudConfigData
{
    /// <summary>
    /// The JSON key is "azuredataUrl", not the property name; renaming the key would stop stored
    /// values from loading into this property.
    /// </summary>
    [JsonProperty(PropertyName = "azuredataUrl")]
    public string AzureRegistrationUrl { get; set; }

    [JsonProperty(PropertyName = "pinning")]
    public string AzurePinning { get; set; }

    [JsonProperty(PropertyName = "azureDataURLBearerToken")]
    public string AzureDataUrlBearerToken { get; set; }

    [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrl")]
    [JsonProperty(PropertyName = "prebondingLogURL")]
    public string PrebondingLogUrl { get; set; }

    [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrlBearerToken")]
    [JsonProperty(PropertyName = "prebondingLogURLBearerToken")]
    public string PrebondingLogUrlBearerToken { get; set; }

    [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrlPinningHash")]
    [JsonProperty(PropertyName = "prebondingLogURLPinningHash")]
    public string PrebondingLogUrlPinningHash { get; set; }

    [JsonProperty(PropertyName = "serverEnvironmentName")]
    public string ServerEnvironmentName { get; set; }

    [JsonProperty(PropertyName = "serverInstanceName")]
    public string ServerInstanceName { get; set; }

    [JsonProperty(PropertyName = "patientAppIdentityRecordIdentifier")]
    public string PatientAppIdentityRecordIdentifier { get; set; }

    [JsonProperty(PropertyName = "bondCredentialIdentifier")]
    public string BondCredentialIdentifier { get; set; }

    [JsonProperty(PropertyName = "globalEndpoint")]
    public string GlobalEndpoint { get; set; }

    [JsonProperty(PropertyName = "scopeId")]
    public string ScopeId { get; set; }

    /// <summary>
    /// The exponent and modulus are kept as opaque strings; nothing here parses or validates them.
    /// </summary>
    [Obsolete("Required for ICM 1.x to ICM 2.x upgrade only")]
    [JsonProperty(PropertyName = "merlinDotNetPublicKeyExponent")]
    public string MerlinDotNetPublicKeyExponent { get; set; }

    [Obsolete("Required for ICM 1.x to ICM 2.x upgrade only")]
    [JsonProperty(PropertyName = "merlinDotNetPublicKeyModulus")]
    public string MerlinDotNetPublicKeyModulus { get; set; }

    [Obsolete("Retained for app upgrade only - Use IIoTDAO.Url")]
    [JsonProperty(PropertyName = "iotHubURL")]
    public string IotHubURL { get; set; }

    [JsonProperty(PropertyName = "appVersionFileURL")]
    public string AppVersionFileURL { get; set; }
}
