/*
 * Defines the shape of the cloud configuration document as nested JSON-mapped classes. CloudData
 * groups the app, Azure, Bluetooth, compatibility, content and EHD sections, and DesiredData wraps
 * a whole CloudData under a "desired" key. Smaller classes describe individual sections: the
 * compatibility notice, content URLs with locale remapping, and EHD permissions with a version.
 * Several classes override ToString to print compact JSON built with JObject.FromObject, so their
 * output uses the same key names as the stored data.
 */
using System.Collections.Generic;
using Cytebex.Platform.IMD.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.Data;

public class CloudData : ICloudData
{
    [JsonProperty("appConfig")]
    public AppConfigData AppConfig { get; set; }

    [JsonProperty("azureConfig")]
    public AzureConfigData AzureConfig { get; set; }

    [JsonProperty("bluetoothConfig")]
    public BluetoothConfig BluetoothConfig { get; set; }

    [JsonProperty("compatibility")]
    public CompatibilityUtil Compatibility { get; set; }

    [JsonProperty("content")]
    public Content Content { get; set; }
    
    [JsonProperty("ehdConfig")]
    public EhdConfigData EhdConfig { get; set; }

    /// <summary>
    /// Prints the runtime type name, then the object as one-line JSON using the JsonProperty names,
    /// for example "Cytebex.Shared.Data.CloudData={"appConfig":...}". Sections that are null appear
    /// as null values.
    /// </summary>
    public override string ToString() => $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
}

/// <summary>
/// Matches a payload of the form {"desired": {...}}, where the inner object is read as a full
/// CloudData.
/// </summary>
public class DesiredData
{
    [JsonProperty(PropertyName = "desired")]
    public CloudData Desired { get; set; }
}

public class BluetoothConfig
{
    [JsonProperty("sessionAttributes")]
    public SessionAttributes SessionAttributes { get; set; }
}

public class CompatibilityUtil
{
    [JsonProperty(PropertyName = "state")]
    public string State { get; set; }
    
    /// <summary>
    /// When the JSON has no "interval" key, this stays at 0.
    /// </summary>
    [JsonProperty(PropertyName = "interval")]
    public int Interval { get; set; }
    
    [JsonProperty(PropertyName = "title")]
    public string Title { get; set; }
    
    [JsonProperty(PropertyName = "description")]
    public string Description { get; set; }
    
    [JsonProperty(PropertyName = "osVersion")]
    public string OsVersion { get; set; }
    
    [JsonProperty(PropertyName = "appVersion")]
    public string AppVersion { get; set; }

    public override string ToString() => JObject.FromObject(this).ToString(Formatting.None);
}

public class Content
{
    [JsonProperty("contentUrls")]
    public ContentUrls ContentUrls { get; set; }

    [JsonProperty("techSupportContact")]
    public string  TechSupportContact { get; set; }
    
    /// <summary>
    /// Maps one locale string to another. It is null when the key is absent, so callers must check
    /// it before lookup.
    /// </summary>
    [JsonProperty("unsupportedLocaleRemapping")]
    public Dictionary<string, string> UnsupportedLocaleRemapping { get; set; }
}

public class ContentUrls
{
    /// <summary>
    /// Newtonsoft needs this parameterless constructor to create the object before it sets
    /// properties from JSON.
    /// </summary>
    public ContentUrls() {}

    public ContentUrls(string eula, string privacy, string faq, string demo, string strings)
    {
        Eula = eula;
        Privacy = privacy;
        Faq = faq;
        Demo = demo;
        Strings = strings;
    }

    [JsonProperty(PropertyName = "eula")]
    public string Eula { get; set; }

    [JsonProperty(PropertyName = "privacy")]
    public string Privacy { get; set; }

    [JsonProperty(PropertyName = "faq")]
    public string Faq { get; set; }

    [JsonProperty(PropertyName = "demo")]
    public string Demo { get; set; }

    [JsonProperty(PropertyName = "strings")]
    public string Strings { get; set; }
    
    public override string ToString() => JObject.FromObject(this).ToString(Formatting.None);
}

public class EhdConfigData
{
    /// <summary>
    /// Stored as a float, so a JSON value such as 1.5 reads back as 1.5f.
    /// </summary>
    [JsonProperty(PropertyName = "version")]
    public float Version { get; set; }

    [JsonProperty(PropertyName = "ehdUsagePermissions")]
    public List<EhdUsageData> EhdUsagePermissions { get; set; }
}
