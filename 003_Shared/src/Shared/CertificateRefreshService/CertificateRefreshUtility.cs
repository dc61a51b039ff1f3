using System.Collections.Generic;
using System.Net;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Shared.CertificateRefreshService.Data;

namespace Cytebex.Shared.CertificateRefreshService
{
    /// <summary>
    /// Event triggered when certificate refresh status changes.
    /// Listeners can request fresh certificate refresh status data
    /// when this event occurs.
    /// </summary>
    public class CertificateRefreshStatusChangedEvent : BaseEvent
    {
        public CertificateRefreshStatusChangedEvent() : base()
        { }
    }

    /// <summary>
    /// Event triggered when IHD bond is lost due to expired relationship proof.
    /// </summary>
    public class CertificateRefreshBondLostEvent : BaseEvent<string>
    {
        public CertificateRefreshBondLostEvent(string payload) : base(payload)
        { }
    }

    /// <summary>
    /// A utility class with common methods to operate on <see cref="CertificateRefreshData"/>.
    /// </summary>
    public static class CertificateRefreshUtility
    {
        /// <summary>
        /// Only one code is reported. The PIR credential wins over the relationship, and the
        /// relationship wins over the PIR certificate. Returns null when none applies.
        /// </summary>
        public static string GetErrorCodeForRemoteMonitoring()
        {
            string errorCode = null;

            // Get the latest from the dao.
            var certificateRefreshData =
                Repository.Get<ICertificateRefreshDAO>().CertificateRefreshData;

            // Each flag is read fresh from the DAO. PirCertificateExpired loads the certificate on
            // every access.
            if (certificateRefreshData.PirCredentialExpired)
            {
                errorCode = SharedConstants.RemoteMonitoringInterruptedCodePirCredential;
            }
            else if (certificateRefreshData.RelationshipExpiredNoBondCredential)
            {
                errorCode = SharedConstants.RemoteMonitoringInterruptedCodeRelationship;
            }
            else if (certificateRefreshData.PirCertificateExpired)
            {
                errorCode = SharedConstants.RemoteMonitoringInterruptedCodePirCertificate;
            }

            return errorCode;
        }

        /// <summary>
        /// Uses the same precedence, limited to one refresh type. A type other than PIR or
        /// Relationship yields null.
        /// </summary>
        public static string GetErrorCodeForRemoteMonitoring(CertificateRefreshType certificateRefreshType)
        {
            string errorCode = null;

            // Get the latest from the dao.
            var certificateRefreshData =
                Repository.Get<ICertificateRefreshDAO>().CertificateRefreshData;

            if (certificateRefreshType == CertificateRefreshType.PIR)
            {
                if (certificateRefreshData.PirCredentialExpired)
                {
                    errorCode = SharedConstants.RemoteMonitoringInterruptedCodePirCredential;
                }
                else if (certificateRefreshData.PirCertificateExpired)
                {
                    errorCode = SharedConstants.RemoteMonitoringInterruptedCodePirCertificate;
                }
            }
            else if (certificateRefreshType == CertificateRefreshType.Relationship)
            {
                if (certificateRefreshData.RelationshipExpiredNoBondCredential)
                {
                    errorCode = SharedConstants.RemoteMonitoringInterruptedCodeRelationship;
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Returns true when the credential of the given type has expired. The local flag holds
        /// that expired state.
        /// </summary>
        public static bool CredentialHasExpired(CertificateRefreshType certificateRefreshType)
        {
            bool valid = false;

            // Get the latest from the dao.
            var certificateRefreshData =
                Repository.Get<ICertificateRefreshDAO>().CertificateRefreshData;

            if (certificateRefreshType == CertificateRefreshType.PIR)
            {
                // For PIR, either the stored credential flag or the certificate's NotAfter date
                // counts as expired.
                if (certificateRefreshData.PirCredentialExpired || certificateRefreshData.PirCertificateExpired)
                {
                    valid = true;
                }
            }
            else if (certificateRefreshType == CertificateRefreshType.Relationship)
            {
                // An expired relationship counts only while no refresh credential is held.
                if (certificateRefreshData.RelationshipExpiredNoBondCredential)
                {
                    valid = true;
                }
            }

            return valid;
        }


        /// <summary> A list of all HTTP error codes associated with retrying. </summary>
        public static List<HttpStatusCode> RecoverableHttpErrorCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.Unauthorized, // "Pending Resolution - unknown reason: APP104"
            HttpStatusCode.NotFound, // "IoT not found during DPS flow (possibility that it was slow to propagate)" "Pending Resolution - unknown reason: APP102"
            HttpStatusCode.BadGateway, // 502 – Assume that a 502 is a transient error (since it can’t replicate it and can’t even tell when it occurred). “Bad Gateway: The server was acting as a gateway or proxy and received an invalid response from the upstream server.” - "Pending Resolution - unknown reason: APP128"
        };

        /// <summary> A list of all custom error codes associated with retrying. </summary>
        public static List<string> RecoverableCustomErrorCodes = new List<string>
        {
            "App339" //"MS IoT DPS failure - retryable" - "Pending Resolution - unknown reason: APP339"
        };

        /// <summary> A list of all HTTP error codes associated with failing permanently (no retries). </summary>
        public static List<HttpStatusCode> UnrecoverableHttpErrorCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.BadRequest, // "MS IoT invalid cert - JSON body" - "Pending Resolution - unknown reason: APP107"
        };

        /// <summary> A list of all custom error codes associated with failing permanently (no retries). </summary>
        public static List<string> UnrecoverableCustomErrorCodes = new List<string>
        {
            "App304", //"MS IoT DPS failure - not registered" - "Pending Resolution - unknown reason: APP126"
            "App305", //"MS IoT Enrollment Group not registered" - "Pending Resolution - unknown reason: APP127"
            "App342", //"MS IoT DPS extreme failure - not retryable" - "Pending Resolution - unknown reason: APP342"
            "App313" //"MS IoT incorrect headers" - "Pending Resolution - unknown reason: APP110"
        };
    }
}
