using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.MerlinDotNetService.Data;

/// <summary>
/// The answer of the patient validation and of the activation code request.
/// </summary>
public class RequestActivationCodeResponse : IRequestActivationCodeResponse
{
    [JsonProperty(PropertyName = "userRecordId")]
    public long UserRecordId { get; set; }

    [JsonProperty(PropertyName = "userContacts")]
    public Contacts UserContacts { get; set; }

    [JsonProperty(PropertyName = "validationResponse")]
    public ACValidationResponse ValidationResponse { get; set; }

    public override string ToString() => $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
}
