using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    /// <summary>
    /// A class to hold the result of a certificate refresh http request.
    /// </summary>
    public class CertificateRefreshResponse
    {
        [JsonProperty(PropertyName = "patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        [JsonProperty(PropertyName = "patientAppImdCredential")]
        public string PatientAppImdCredential { get; set; }

        /// <summary>
        /// The output includes both credential values verbatim, so logging it writes them out in
        /// full.
        /// </summary>
        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}
