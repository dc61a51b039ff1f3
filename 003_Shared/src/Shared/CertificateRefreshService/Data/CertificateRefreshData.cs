using System;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Core.Extensions;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public class CertificateRefreshData : ICertificateRefreshData
    {
        /// <summary>
        /// The last successful relationship proof refresh credential if the Patient App has initiated sending a refresh to an IHD/monitor.
        /// Sent in pir refresh to allow Patient App to verify it's contacting the same IHD that initiated credential refresh.
        /// Also used to prevent Patient App from unbonding with an IHD before properly performing the credential refresh.
        /// Null if the Patient App has not sent a refresh to an IHD/monitor.
        /// </summary>
        [JsonProperty(PropertyName = "relationshipRefreshCredential")]
        public string RelationshipRefreshCredential { get; set; }

        /// <summary>
        /// Time Patient App last attempted to fetch a new pir from Azure.
        /// </summary>
        [JsonProperty(PropertyName = "lastPirRefreshAttempt")]
        public DateTimeOffset LastPirRefreshAttempt { get; set; }

        /// <summary>
        /// Time Patient App last attempted to fetch a new relationship from Azure.
        /// </summary>
        [JsonProperty(PropertyName = "lastRelationshipRefreshAttempt")]
        public DateTimeOffset LastRelationshipRefreshAttempt { get; set; }

        /// <summary>
        /// The PIR has expired.
        /// </summary>
        [JsonProperty(PropertyName = "pirCredentialExpired")]
        public bool PirCredentialExpired { get; set; }

        /// <summary>
        /// The patient app cert has expired.
        /// </summary>
        [JsonProperty(PropertyName = "pirCertificateExpired")]
        public bool PirCertificateExpired
        {
            get
            {
                // The certificate is retrieved again on each access to this property.
                X509Certificate2 cert = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate(
                    null, false);

                // Never consider that it's expired if we don't have a PIR.
                if (cert != null && CredentialRetriever.IsExpired(cert.NotAfter))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The relationship has expired.
        /// </summary>
        [JsonProperty(PropertyName = "relationshipExpired")]
        public bool RelationshipExpired { get; set; }

        /// <summary>
        /// This is used in RemoteMonitoring error code determination and also to bond release when we have an expired relationship.
        /// True when both:
        ///     1) RelationshipExpired == true
        ///     2) RelationshipRefreshCredential == null
        /// </summary>
        [JsonProperty(PropertyName = "relationshipExpiredNoBondCredential")]
        public bool RelationshipExpiredNoBondCredential
        {
            // Also computed on every read and never restored from JSON. It stays true only while
            // the relationship is expired and no refresh credential is held.
            get
            {
                if (RelationshipExpired && RelationshipRefreshCredential == null)
                {
                    return true;
                }

                return false;
            }
        }

        public override string ToString()
        {
            return $"{GetType()}={this.PropertyList()}";
        }
    }
}
