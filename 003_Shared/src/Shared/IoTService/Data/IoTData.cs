using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Data;

/// <summary>
///   Represents a data-only object for IoT data object.
/// </summary>
public class IoTData : IIoTData
{
    /// <summary>
    /// Stored under the JSON key "url"; IoTDAO.Url reads and writes this value.
    /// </summary>
    [JsonProperty(PropertyName = "url")]
    public string Url { get; set; }
}
