/*
 * Client identifiers and endpoints for cloud access. Several members are marked Obsolete and kept
 * only for app upgrades, since their current values live in other DAOs.
 * CDNService.SetAzureEnvironment writes the registration URL, pinning hash, bearer token, app
 * version file URL, global endpoint and scope id.
 */
using Cytebex.Core.Data;
using Newtonsoft.Json;
using System;

namespace Cytebex.Shared.Data
{
    public interface ICloudConfigData
    {
        #region Client Identifiers

        /// <summary>
        /// Composed from a region base URL plus an endpoint path, and pinned together with
        /// AzurePinning.
        /// </summary>
        string AzureRegistrationUrl { get; set; }

        string AzurePinning { get; set; }

        string AzureDataUrlBearerToken { get; set; }

        string ServerEnvironmentName { get; set; }

        string ServerInstanceName { get; set; }

        /// <summary>
        /// New values for this and the next two members are written to the log upload DAO instead.
        /// </summary>
        [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrl")]
        string PrebondingLogUrl { get; set; }

        [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrlBearerToken")]
        string PrebondingLogUrlBearerToken { get; set; }

        [Obsolete("Retained for app upgrade only - Use LogUploadDao.PrebondingLogUrlPinningHash")]
        string PrebondingLogUrlPinningHash { get; set; }

        // Client Identifier sent from MerlinDotNet as part of the patientAppIdentityRecord.
        string PatientAppIdentityRecordIdentifier { get; set; }

        // The azure Client Identifier returned from an Azure device registration
        string BondCredentialIdentifier { get; set; }

        string GlobalEndpoint { get; set; }
        /// <summary>
        /// Filled from CDNService.SetScopeId, not from the environment's provisioning info.
        /// </summary>
        string ScopeId { get; set; }

        string MerlinDotNetPublicKeyExponent { get; set; }

        string MerlinDotNetPublicKeyModulus { get; set; }

        [Obsolete("Retained for app upgrade only - Use IIoTDAO.Url")]
        string IotHubURL { get; set; }

        string AppVersionFileURL { get; set; }

        #endregion
    }
}
