using Cytebex.Shared.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.MerlinDotNetService.Data;

/// <summary>
/// The global configuration that Merlin.net answers to POST {azureRegistrationUrl}/connect/{serialNumber}:
/// the app and Azure configuration it holds for the phone, in the shape of <see cref="CloudData"/>.
/// </summary>
public class PhoneProfileResponse
{
    [JsonProperty("appConfig")]
    public AppConfigData AppConfig { get; set; }

    [JsonProperty("azureConfig")]
    public AzureConfigData AzureConfig { get; set; }

    public override string ToString() => $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
}
