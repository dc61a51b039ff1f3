using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.MerlinDotNetService.Data;

/// <summary>
/// The patient's contacts that an activation code can be sent to, masked by the server (e.g. "p***@example.com").
/// </summary>
public class Contacts
{
    [JsonProperty(PropertyName = "email")]
    public string Email { get; set; }

    [JsonProperty(PropertyName = "phoneNumber")]
    public string PhoneNumber { get; set; }

    public override string ToString() => JObject.FromObject(this).ToString(Formatting.None);
}
