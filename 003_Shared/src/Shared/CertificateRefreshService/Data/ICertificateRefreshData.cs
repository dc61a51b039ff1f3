/*
 * Certificate refresh state: the refresh credential, last attempt times and expiry flags.
 * PirCertificateExpired and RelationshipExpiredNoBondCredential are get-only, so implementations
 * derive them rather than store them.
 */
using System;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    public interface ICertificateRefreshData
    {
        string RelationshipRefreshCredential { get; set; }

        DateTimeOffset LastPirRefreshAttempt { get; set; }

        DateTimeOffset LastRelationshipRefreshAttempt { get; set; }

        bool PirCertificateExpired { get; }

        bool PirCredentialExpired { get; set; }

        bool RelationshipExpired { get; set; }

        bool RelationshipExpiredNoBondCredential { get; }
    }
}
