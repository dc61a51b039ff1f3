using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

/// <summary>
/// Represents the object for BLE session confirmation
/// </summary>
public class BleSessionConfirmation
{
    #region JsonProperty Properties

    [JsonProperty(PropertyName = "payload")]
    public string Payload { get; set; }

    #endregion JsonProperty Properties

    /// <inheritdoc />
    public override string ToString()
    {
        // Produces one-line JSON of the form {"payload":...}, with a null payload written as null.
        return Newtonsoft.Json.Linq.JObject.FromObject(this).ToString(Formatting.None);
    }
}
