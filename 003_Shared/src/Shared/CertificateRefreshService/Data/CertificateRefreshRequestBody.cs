/*
 * Request body pairing an encoded payload with its signature under the JSON keys "signature" and
 * "encodedContent".
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public class CertificateRefreshRequestBody
    {
        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "encodedContent")]
        public string EncodedContent { get; set; }
    }
}
