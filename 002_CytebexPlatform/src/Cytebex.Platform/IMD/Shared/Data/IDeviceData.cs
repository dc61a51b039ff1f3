/*
 * Describes a device's stored identity, bond and key fields through IDeviceData, with DeviceData
 * as the JSON-mapped class behind it. Newtonsoft.Json reads and writes each property under the
 * camelCase name in its attribute, and ToString gives a one-line summary for logs.
 */
using Newtonsoft.Json;

namespace Cytebex.Platform.IMD.Data;

/// <summary>
/// The paired implant's identity and bond, as the app keeps it
/// </summary>
public interface IDeviceData
{
    string RelationshipKey { get; set; }
    string SerialNumber { get; set; }
    string ModelNumber { get; set; }
    string DimVersion { get; set; }
    string BleIdentifier { get; set; }
    long RelationshipTimestamp { get; set; }
    bool DeviceAtERI { get; set; }
    bool Bonded { get; set; }
    bool ServiceApp { get; set; }
    string AuthenticationKey { get; set; }
    string FwVersion { get; set; }
    /// <summary>
    /// Held as a plain int; ToString prints it under the label DeviceType.
    /// </summary>
    int ImplantableDeviceType { get; set; }
}

public class DeviceData : IDeviceData
{
    /// <summary>
    /// Properties are plain get/set with no validation; keys missing from the JSON leave strings
    /// null, numbers 0 and flags false.
    /// </summary>
    [JsonProperty(PropertyName = "relationshipKey")]
    public string RelationshipKey { get; set; }

    [JsonProperty(PropertyName = "serialNumber")]
    public string SerialNumber { get; set; }

    [JsonProperty(PropertyName = "modelNumber")] 
    public string ModelNumber { get; set; }

    [JsonProperty(PropertyName = "dimVersion")]
    public string DimVersion { get; set; }

    [JsonProperty(PropertyName = "bleIdentifier")]
    public string BleIdentifier { get; set; }

    [JsonProperty(PropertyName = "relationshipTimestamp")]
    public long RelationshipTimestamp { get; set; }

    [JsonProperty(PropertyName = "deviceAtERI")]
    public bool DeviceAtERI { get; set; }

    [JsonProperty(PropertyName = "bonded")]
    public bool Bonded { get; set; }

    [JsonProperty(PropertyName = "serviceApp")]
    public bool ServiceApp { get; set; }

    [JsonProperty(PropertyName = "authenticationKey")]
    public string AuthenticationKey { get; set; }

    [JsonProperty(PropertyName = "fwVersion")]
    public string FwVersion { get; set; }

    [JsonProperty(PropertyName = "implantableDeviceType")]
    public int ImplantableDeviceType { get; set; }

    /// <summary>
    /// Builds a single-line summary of serial, model, versions, BLE identifier, the three flags and
    /// the device type; RelationshipKey, AuthenticationKey and RelationshipTimestamp are left out
    /// of the text.
    /// </summary>
    public override string ToString()
    {
        return $"DeviceData [" +
               $"SerialNumber={SerialNumber} " +
               $"ModelNumber={ModelNumber} " +
               $"FwVersion='{FwVersion}' " +
               $"DimVersion='{DimVersion}' " +
               $"BleIdentifier='{BleIdentifier}' " +
               $"DeviceAtERI='{DeviceAtERI}' " +
               $"Bonded='{Bonded}' " +
               $"ServiceApp='{ServiceApp}' " +
               $"DeviceType='{ImplantableDeviceType}']";
    }
}
