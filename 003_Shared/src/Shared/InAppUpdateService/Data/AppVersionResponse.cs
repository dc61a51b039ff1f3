/*
 * Maps the app version file: an App object holding per-platform lists of entries. Each entry has a
 * package id, a version and a minimum OS version, all kept as strings.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.InAppUpdateService.Data;

public class AppVersionResponse
{
    public AppVersionResponse()
    {
    }

    [JsonProperty(PropertyName = "App")]
    public App App { get; set; }
}

public class App
{
    [JsonProperty(PropertyName = "Android")]
    public System.Collections.Generic.List<VersionInfo> Android { get; set; }

    /// <summary>
    /// Bound to the iOS key; if the list is missing, this stays null.
    /// </summary>
    [JsonProperty(PropertyName = "iOS")]
    public System.Collections.Generic.List<VersionInfo> IOS { get; set; }
}

public class VersionInfo
{
    [JsonProperty(PropertyName = "id")]
    public string ID { get; set; }

    [JsonProperty(PropertyName = "version")]
    public string Version { get; set; }

    [JsonProperty(PropertyName = "minimumOSVersion")]
    public string MinimumOSVersion { get; set; }
}
