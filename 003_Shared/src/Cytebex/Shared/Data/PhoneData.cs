/*
 * Describes the phone and the app for JSON exchange: app version and model, OS and version, device
 * make and model, locale, screen metrics, upgrade time and status, package id, an identifier and a
 * jurisdiction. Each property is mapped to a JSON key, except ServerRegion, which is excluded from
 * JSON. Clone makes its copy by serializing to JSON and deserializing back, so it copies only what
 * JSON carries.
 */
using System;
using Cytebex.Core.Data;
using Cytebex.Platform.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.Data;

public class PhoneData : IPhoneData
{
    [JsonProperty(PropertyName = "appVer")]
    public string AppVer { get; set; }

    [JsonProperty(PropertyName = "appModel")]
    public string AppModel { get; set; }

    [JsonProperty(PropertyName = "os")]
    public string Os { get; set; }

    [JsonProperty(PropertyName = "osVer")]
    public string OsVer { get; set; }

    [JsonProperty(PropertyName = "make")]
    public string Make { get; set; }

    [JsonProperty(PropertyName = "model")]
    public string Model { get; set; }

    [JsonProperty(PropertyName = "locale")]
    public string Locale { get; set; }

    [JsonProperty(PropertyName = "screenDensity")]
    public string ScreenDensity { get; set; }

    [JsonProperty(PropertyName = "screenHeight")]
    public string ScreenHeight { get; set; }

    [JsonProperty(PropertyName = "screenWidth")]
    public string ScreenWidth { get; set; }

    /// <summary>
    /// Null means no successful upgrade has been recorded.
    /// </summary>
    [JsonProperty(PropertyName = "lastSuccessfulAppUpgrade")]
    public DateTimeOffset? LastSuccessfulAppUpgrade { get; set; }

    /// <summary>
    /// The JSON key "appUpgradeStatus" differs from the property name, and null means no status.
    /// </summary>
    [JsonProperty(PropertyName = "appUpgradeStatus")]
    public int? AppSwUpgradeStatus { get; set; }

    [JsonProperty(PropertyName = "mtx")]
    public string Mtx { get; set; }

    /// <summary>
    /// This initializer runs on every construction, including during deserialization and Clone, so
    /// an IConfiguration must be registered in Repository before any PhoneData is created. A
    /// "packageId" value in the JSON then replaces the default.
    /// </summary>
    [JsonProperty(PropertyName = "packageId")]
    public string PackageId { get; set; } = Repository.Get<IConfiguration>().ApplicationPackageName;

    /// <summary>
    /// The wire key "IMEINumber" differs from the property name, and changing either side breaks
    /// existing JSON.
    /// </summary>
    [JsonProperty(PropertyName = "IMEINumber")]
    public string UniqueIdentifier { get; set; }

    /// <summary>
    /// Because this is ignored by JSON, it does not appear in ToString output, and a Clone comes
    /// back with it null.
    /// </summary>
    [JsonIgnore]
    public string ServerRegion { get; set; }

    [JsonProperty(PropertyName = "jurisdiction")]
    public string Jurisdiction { get; set; }

    /// <summary>
    /// Prints indented JSON, unlike the one-line output of the CloudData classes.
    /// </summary>
    public override string ToString() => JObject.FromObject(this).ToString();

    //********** Entity **********

    public IPhoneData Clone() => JsonConvert.DeserializeObject<PhoneData>(JsonConvert.SerializeObject(this));
}
