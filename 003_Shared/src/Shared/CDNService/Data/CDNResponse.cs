using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.CDNService.Data
{
    /// <summary>
    /// A class to hold the result of a CDNService HTTP request.
    /// </summary>
    public class CDNResponse
    {
        [JsonProperty(PropertyName = "encodedContent")]
        public string EncodedContent { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Uses Json.NET with the JsonProperty names, so the output holds the signature and the
        /// encoded content in full.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}
