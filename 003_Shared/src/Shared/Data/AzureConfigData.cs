/*
 * Groups Azure-side settings into five nested JSON sections: IoT hub, notification hub, logs,
 * certificate refresh and in-app update. Each section is a plain class bound by JsonProperty keys
 * that can print itself as compact JSON. The outer ToString adds the runtime type name and inlines
 * every section. A missing section leaves its property null, so consumers must check for null
 * before reading a nested value.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
///   Represents a data-only object for the Azure configuration.
/// </summary>
public class AzureConfigData : IAzureConfigData
{
    #region JsonProperty Properties

    [JsonProperty("iotHubConfig")]
    public IotHubConfig IotHubConfig { get; set; }

    [JsonProperty("notificationHubConfig")]
    public NotificationHubConfig NotificationHubConfig { get; set; }

    [JsonProperty("logsConfig")]
    public LogsConfig LogsConfig { get; set; }

    [JsonProperty(PropertyName = "certificateRefreshConfig")]
    public CertificateRefreshConfig CertificateRefreshConfig { get; set; }

    [JsonProperty(PropertyName = "inAppUpdateConfig")]
    public InAppUpdateConfig InAppUpdateConfig { get; set; }

    #endregion JsonProperty Properties

    public override string ToString()
    {
        return $"{GetType()}=" + Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}

/// <summary>
/// Uses non-nullable members, so a missing key reads as 0 or false. An explicit JSON null for the
/// int makes Newtonsoft fail deserialization with an error.
/// </summary>
public class IotHubConfig
{

    [JsonProperty("iotHubResponseTimeout")]
    public int IotHubResponseTimeout { get; set; }

    /// <summary>
    /// This JSON key starts with a capital letter, unlike its siblings, and ToString writes it in
    /// that exact form.
    /// </summary>
    [JsonProperty("IoTHubAlwaysConnected")]
    public bool IoTHubAlwaysConnected { get; set; }

    public override string ToString()
    {
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }

}

public class NotificationHubConfig
{

    [JsonProperty("notificationHubName")]
    public string NotificationHubName { get; set; }

    [JsonProperty("notificationHubConnectionString")]
    public string NotificationHubConnectionString { get; set; }

    public override string ToString()
    {
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }

}

/// <summary>
/// Holds limits whose names give megabytes, a blanking period and boolean switches. Absent switches
/// read as false and absent numbers as 0.
/// </summary>
public class LogsConfig
{

    [JsonProperty("maxLogStorageInMB")]
    public int MaxLogStorageInMB { get; set; }

    [JsonProperty("maxLogFileUploadSizeInMB")]
    public int MaxLogFileUploadSizeInMB { get; set; }

    [JsonProperty("logUploadBlankingPeriod")]
    public int LogUploadBlankingPeriod { get; set; }

    [JsonProperty("pushNotificationTrigger")]
    public bool PushNotificationTrigger { get; set; }

    [JsonProperty("validateTrigger")]
    public bool ValidateTrigger { get; set; }

    [JsonProperty("pairingTrigger")]
    public bool PairingTrigger { get; set; }

    [JsonProperty("bondLostTrigger")]
    public bool BondLostTrigger { get; set; }

    [JsonProperty("profileExecutionTrigger")]
    public bool ProfileExecutionTrigger { get; set; }

    public override string ToString()
    {
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}
/// <summary>
/// Uses nullable ints, unlike IotHubConfig and LogsConfig, so an absent threshold or period stays
/// null instead of becoming 0.
/// </summary>
public class CertificateRefreshConfig
{

    [JsonProperty(PropertyName = "certificateRefreshBlankingPeriod")]
    public int? CertificateRefreshBlankingPeriod { get; set; }

    [JsonProperty(PropertyName = "refreshPIRThreshold")]
    public int? RefreshPIRThreshold { get; set; }

    [JsonProperty(PropertyName = "refreshRelationshipThreshold")]
    public int? RefreshRelationshipThreshold { get; set; }

    public override string ToString()
    {
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}

public class InAppUpdateConfig
{

    [JsonProperty(PropertyName = "inAppUpdateBlankingPeriod")]
    public int? InAppUpdateBlankingPeriod { get; set; }

    public override string ToString()
    {
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}
