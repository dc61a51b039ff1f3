using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.CertificateRefreshService
{
    /// <summary>
    /// class containing information about the result of an update to a certificate.
    /// </summary>
    public class CertificateRefreshResult
    {
        /// <summary>
        /// Gets or sets whether the update was successful.
        /// </summary>
        /// <value>Status of update.</value>
        public bool IsSuccessful { get; set; }

        /// <summary>
        /// Whether the error is recoverable or not
        /// </summary>
        public bool? IsRecoverable { get; set; }

        /// <summary>
        /// Custom Error Code
        /// </summary>
        public string CustomErrorCode { get; set; }

        /// <summary>
        /// Returns a JSON string that describes the update
        /// </summary>
        /// <returns>JSON representation of this instance.</returns>
        public override string ToString()
        {
            // Newtonsoft's default settings keep null properties, so an unset IsRecoverable or
            // CustomErrorCode still shows up as null in the indented JSON.
            return JObject.FromObject(this).ToString();
        }
    }
}
