/*
 * Represents one EHD usage permission: type, display name, disclosure URL and whether it is
 * granted, each mapped to a JSON key. ToString prefixes the type name to the PropertyList output.
 */
using Cytebex.Core.Extensions;
using Newtonsoft.Json;

namespace Cytebex.Shared.Data;

public class EhdUsageData : IEhdUsageData
{
    [JsonProperty (PropertyName = "type")]
    public string Type { get; set; }
        
    [JsonProperty(PropertyName = "displayName")]
    public string DisplayName { get; set; }

    [JsonProperty(PropertyName = "disclosureUrl")]
    public string DisclosureUrl { get; set; }

    [JsonProperty(PropertyName = "isGranted")]
    public bool IsGranted { get; set; }

    public override string ToString() => $"{GetType()}={this.PropertyList()}";
}
