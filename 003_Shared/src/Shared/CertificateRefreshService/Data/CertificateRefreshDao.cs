/*
 * Persists certificate refresh state under the key "CertificateRefreshData" through the Properties
 * base class, exposing the base class's NewObject as the data.
 */
using Cytebex.Core.Data;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public class CertificateRefreshDAO : Properties<CertificateRefreshData>, ICertificateRefreshDAO
    {
        public override string Key
        {
            get
            {
                return "CertificateRefreshData";
            }
        }

        public ICertificateRefreshData CertificateRefreshData
        {
            get
            {
                return NewObject;
            }
        }

        /// <summary>
        /// Clears the credential, both attempt times and both stored expiry flags, then saves;
        /// PirCertificateExpired is computed, so it is not reset here.
        /// </summary>
        public void Reset()
        {
            NewObject.RelationshipRefreshCredential = null;
            NewObject.LastRelationshipRefreshAttempt = default;
            NewObject.LastPirRefreshAttempt = default;
            NewObject.PirCredentialExpired = false;
            NewObject.RelationshipExpired = false;

            Save();
        }
    }
}
