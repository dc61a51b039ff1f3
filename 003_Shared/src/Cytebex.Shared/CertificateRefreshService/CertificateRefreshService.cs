using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.MerlinDotNetService.Data;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json;
using Cytebex.Platform;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD;
using Cytebex.Platform.Security;
using Cytebex.Platform.Web;

namespace Cytebex.Shared.CertificateRefreshService
{
    /// <summary>
    /// Process-wide service reached through SharedInstance. The Refreshed* properties carry a
    /// server response from a fetch method to the processing step that follows it, so they hold the
    /// last successful response of each kind.
    /// </summary>
    public class CertificateRefreshService : ICertificateRefreshService
    {
        #region Fields

        /// <summary>
        /// Each lock guards only the check-and-set of its matching in-progress flag. The awaited
        /// work runs outside the lock, because a lock cannot span an await.
        /// </summary>
        private readonly object pirRefreshLock = new object();
        private readonly object relationshipRefreshLock = new object();
        private readonly object dpsLock = new object();
        /// <summary>
        /// Added to the relationship timestamp to derive the key's expiry. A timestamp of 0 gives
        /// an expiry two years after the Unix epoch.
        /// </summary>
        private readonly int relationshipKeyValidityInYears = 2;
        private IMerlinDotNet merlinDotNetService;
        /// <summary>
        /// Passed unchanged to ProvisionDeviceAsync on every provisioning attempt; it is zero until
        /// Initialize sets it.
        /// </summary>
        private int dpsRetryCount;

        #endregion

        #region Properties

        /// <summary>
        /// Backed by a Lazy in PublicationOnly mode. Concurrent first calls may each construct an
        /// instance, but all callers receive the single published one.
        /// </summary>
        public static ICertificateRefreshService SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Set only by FetchPatientAppIdentityRecord on success. It is read both when staging the
        /// new record and when saving it under the main alias after provisioning, so it must not
        /// change between those two steps.
        /// </summary>
        public string RefreshedPatientAppIdentityRecordIdentifier { get; set; }
        /// <summary>
        /// Set only by FetchRelationshipKeyRefresh on success. It is then decoded by
        /// ProcessRelationshipRefreshMessage.
        /// </summary>
        public string RefreshedImdCredential { get; set; }

        /// <summary>
        /// These flags have public setters, but the matching locks are used only inside this class.
        /// Setting a flag from outside bypasses the check-and-set.
        /// </summary>
        public bool PirRefreshInProgress { get; set; }
        public bool RelationshipRefreshInProgress { get; set; }
        public bool DpsInProgress { get; set; }
        /// <summary>
        /// Written only by ProvisionIoTHubDeviceForPirRefreshAsync: true after a provisioning call
        /// returns false, false after one succeeds. It is left unchanged when provisioning is
        /// skipped or throws.
        /// </summary>
        public bool DpsFailed { get; private set; }

        #endregion

        #region Methods
        /// <summary>
        /// Must be called before any refresh or global-config request. Otherwise
        /// merlinDotNetService is null, and the first network call throws a NullReferenceException.
        /// </summary>
        public void Initialize(IMerlinDotNet merlinDotNetService, int dpsRetryCount)
        {
            this.merlinDotNetService = merlinDotNetService;
            this.dpsRetryCount = dpsRetryCount;
        }

        /// <summary>
        /// Returns a result with IsSuccessful false for every skipped case. IsSuccessful is true
        /// only when the server returned a new record. It does not show whether the later staging
        /// and provisioning succeeded, since those steps log their outcome and swallow their
        /// exceptions.
        /// </summary>
        public async Task<CertificateRefreshResult> RefreshPatientAppIdentityRecordAsync()
        {
            // The rejected caller returns before the try block. Its finally therefore never clears
            // the flag that belongs to the refresh already running.
            lock (pirRefreshLock)
            {
                if (PirRefreshInProgress)
                {
                    Log.Info(LogEnum.C1519);
                    return new CertificateRefreshResult()
                    {
                        IsSuccessful = false
                    };
                }
                PirRefreshInProgress = true;
            }

            var result = new CertificateRefreshResult()
            {
                IsSuccessful = false
            };

            // The finally clears the flag on every exit, including early returns and exceptions.
            // Without it, a single failure would block all later refreshes.
            try
            {
                var certificateRefreshDao = Repository.Get<ICertificateRefreshDAO>();
                AzureConfigData azureConfig = Repository.Get<ICloudDAO>().CloudData.AzureConfig;

                if (!Repository.Get<ISharedDAO>().SetupComplete)
                {
                    Log.Debug(LogEnum.C1697, new object[] { "Setup not completed" });
                    return result;
                }

                var pirCertificate = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();
                if (pirCertificate == null)
                {
                    Log.Info(LogEnum.C1697, new object[] { "Current PIR certificate not retrieved" });
                    return result;
                }

                // Without a configured threshold, 90 is used. Outside the threshold the refresh is
                // skipped, unless the stored PirCredentialExpired flag is set. That flag is
                // cleared only after a successful provisioning, so it can force a refresh of a
                // certificate that is not yet close to expiry.
                if (!CredentialRetriever.IsWithinExpirationThreshold(pirCertificate.NotAfter,
                        azureConfig?.CertificateRefreshConfig?.RefreshPIRThreshold ?? 90))
                {
                    if (certificateRefreshDao.CertificateRefreshData.PirCredentialExpired)
                    {
                        Log.Info(LogEnum.C1769);
                    }
                    else
                    {
                        Log.Debug(LogEnum.C1697, new object[] { "Not within refresh period" });
                        return result;
                    }
                }

                var lastCertificateRefreshAttempt = certificateRefreshDao.CertificateRefreshData.LastPirRefreshAttempt;
                // ShouldSuppressCertificateRefresh compares this value in minutes. With the
                // default of 15, an attempt made 10 minutes ago suppresses this one, and one made
                // 20 minutes ago does not.
                var blankingPeriod = azureConfig?.CertificateRefreshConfig?.CertificateRefreshBlankingPeriod ?? 15;
                if (ShouldSuppressCertificateRefresh(lastCertificateRefreshAttempt, blankingPeriod))
                {
                    Log.Verify(LogEnum.C1512, new object[] { lastCertificateRefreshAttempt, blankingPeriod });
                    return result;
                }

                if (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true) != ConnectivityStatus.Offline)
                {
                    Log.Verify(LogEnum.C1764);
                    result = await FetchPatientAppIdentityRecord().ConfigureAwait(false);
                    // The attempt time is stamped and saved whatever the outcome. A failed request
                    // therefore also starts a new blanking window, which limits retries against
                    // the server.
                    certificateRefreshDao.CertificateRefreshData.LastPirRefreshAttempt = DateTimeOffset.UtcNow;
                    certificateRefreshDao.Save();

                    if (result.IsSuccessful)
                    {
                        // The refreshed record is processed and provisioned before the event is
                        // published. Processing failures are only logged, so result keeps
                        // reporting the fetch outcome.
                        await ProcessPatientAppIdentityRecordRefreshMessageAsync(RefreshedPatientAppIdentityRecordIdentifier).ConfigureAwait(false);
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1518);
                    }
                }
                else
                {
                    Log.Verify(LogEnum.C1770);
                }

                // Every early return above skips this call, so skipped refreshes publish no event.
                // Both the offline path and a completed fetch reach it.
                PublishEventIfRequired(CertificateRefreshType.PIR, result);
            }
            finally
            {
                lock (pirRefreshLock)
                {
                    PirRefreshInProgress = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors the identity record refresh with extra gates. ICM1 devices are never refreshed.
        /// Once ProcessRelationshipRefreshMessage has stored a credential, this method returns
        /// early for as long as RelationshipRefreshCredential stays non-null. Unlike the identity
        /// record path, nothing here overrides the expiry threshold.
        /// </summary>
        public async Task<CertificateRefreshResult> RefreshPatientAppRelationshipKeyAsync()
        {
            // The same check-and-set pattern as the identity record refresh. A concurrent call
            // returns a failed result without touching the flag.
            lock (relationshipRefreshLock)
            {
                if (RelationshipRefreshInProgress)
                {
                    Log.Info(LogEnum.C1528);
                    return new CertificateRefreshResult()
                    {
                        IsSuccessful = false
                    };
                }

                RelationshipRefreshInProgress = true;
            }

            var result = new CertificateRefreshResult()
            {
                IsSuccessful = false
            };

            try
            {
                var certificateRefreshDao = Repository.Get<ICertificateRefreshDAO>();
                AzureConfigData azureConfig = Repository.Get<ICloudDAO>().CloudData.AzureConfig;

                if (!Repository.Get<ISharedDAO>().SetupComplete)
                {
                    Log.Debug(LogEnum.C1700, new object[] { "Setup not completed" });
                    return result;
                }

                var device = ServiceUtil.Get<IDevice>();
                if (device.ImplantableDeviceType == ImplantableDeviceType.ICM1)
                {
                    Log.Debug(LogEnum.C1700, new object[] { "ICM1 device" });
                    return result;
                }

                if (certificateRefreshDao.CertificateRefreshData.RelationshipRefreshCredential != null)
                {
                    Log.Verify(LogEnum.C1700, new object[] { "Valid bond credential available" });
                    return result;
                }

                if (device.RelationshipKey == null)
                {
                    Log.Info(LogEnum.C1700, new object[] { "Relationship key is null" });
                    return result;
                }

                var relationshipRefreshThreshold = azureConfig?.CertificateRefreshConfig?.RefreshRelationshipThreshold ?? 90;
                // RelationshipTimestamp is read as Unix seconds, and two years are added to get
                // the expiry. The DateTime property passes the UTC clock time on to the threshold
                // check.
                var relationshipKeyExpiry = DateTimeOffset.FromUnixTimeSeconds(device.RelationshipTimestamp).
                    AddYears(relationshipKeyValidityInYears);
                if (!CredentialRetriever.IsWithinExpirationThreshold(relationshipKeyExpiry.DateTime, relationshipRefreshThreshold))
                {
                    Log.Debug(LogEnum.C1700, new object[] { "Not within refresh period" });
                    return result;
                }

                var lastCertificateRefreshAttempt = certificateRefreshDao.CertificateRefreshData.LastRelationshipRefreshAttempt;
                // The same blanking rule as the identity record refresh, but with its own
                // last-attempt timestamp, so the two refresh kinds never suppress each other.
                var blankingPeriod = azureConfig?.CertificateRefreshConfig?.CertificateRefreshBlankingPeriod ?? 15;
                if (ShouldSuppressCertificateRefresh(lastCertificateRefreshAttempt, blankingPeriod))
                {
                    Log.Verify(LogEnum.C1527, new object[] { lastCertificateRefreshAttempt, blankingPeriod });
                    return result;
                }

                if (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true) != ConnectivityStatus.Offline)
                {
                    Log.Verify(LogEnum.C1765);
                    result = await FetchRelationshipKeyRefresh().ConfigureAwait(false);
                    certificateRefreshDao.CertificateRefreshData.LastRelationshipRefreshAttempt = DateTimeOffset.UtcNow;
                    certificateRefreshDao.Save();

                    if (result.IsSuccessful)
                    {
                        // Synchronous: the credential is decoded and saved before the event is
                        // published.
                        ProcessRelationshipRefreshMessage(RefreshedImdCredential);
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1532);
                    }
                }
                else
                {
                    Log.Verify(LogEnum.C1775);
                }

                PublishEventIfRequired(CertificateRefreshType.Relationship, result);
            }
            finally
            {
                lock (relationshipRefreshLock)
                {
                    RelationshipRefreshInProgress = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when another provisioning is already running or when provisioning fails,
        /// and the refresh certificate when it succeeds. Exceptions propagate to the caller after
        /// the finally clears DpsInProgress.
        /// </summary>
        public async Task<X509Certificate2> ProvisionIoTHubDeviceForPirRefreshAsync()
        {
            lock (dpsLock)
            {
                if (DpsInProgress)
                {
                    Log.Info(LogEnum.C1777);
                    return null;
                }
                DpsInProgress = true;
            }

            try
            {
                var iotService = ServiceUtil.Get<IoTService.IIoTService>();
                var securityService = ServiceUtil.Get<ISecurity>();
                var cloudConfigDao = Repository.Get<ICloudConfigDataDAO>();
                var certificateRefreshDao = Repository.Get<ICertificateRefreshDAO>();

                // This certificate, fetched with these arguments, is the one provisioned, set as
                // the web client certificate and returned. The reconnect below uses a certificate
                // fetched again without arguments.
                var pirCertificate = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate(null, true);

                Log.Verify(LogEnum.C1664, new object[] { RefreshedPatientAppIdentityRecordIdentifier });

                string globalEndpoint = cloudConfigDao.CloudConfigData.GlobalEndpoint;
                string scopeId = cloudConfigDao.CloudConfigData.ScopeId;
                // Uses the global endpoint and scope ID from the cloud config data. The retry
                // count comes from Initialize.
                var dpsSuccessful = await iotService.ProvisionDeviceAsync(globalEndpoint, pirCertificate,
                    scopeId, null, this.dpsRetryCount).ConfigureAwait(false);
                
                Log.Info(LogEnum.C1656, new object[] { dpsSuccessful });

                if (dpsSuccessful)
                {
                    DpsFailed = false;

                    // The refreshed record is written under the main alias only after provisioning
                    // has succeeded. A failed provisioning never writes this alias.
                    securityService.SaveCertificate("AliasPatientAppIdentityRecord", RefreshedPatientAppIdentityRecordIdentifier);
                    Log.Verify(LogEnum.C1692);
                    // Clearing this flag ends the threshold override in
                    // RefreshPatientAppIdentityRecordAsync.
                    certificateRefreshDao.CertificateRefreshData.PirCredentialExpired = false;
                    certificateRefreshDao.Save();

                    //Set the new PIR as the client certificate for all REST calls
                    ServiceUtil.Get<IWeb>().SetClientCertificate(pirCertificate);

                    // Disconnects and then reconnects, so the IoT connection is opened again with
                    // the stored Azure ID and a freshly retrieved certificate.
                    await iotService.DisconnectAsync().ConfigureAwait(false);

                    var pirAzureId = Repository.Get<ICloudDAO>().CloudData?.AppConfig?.AzureId;
                    var newPirCert = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();
                    Log.Verify(LogEnum.C1766);
                    await iotService.ConnectAsync(pirAzureId, newPirCert).ConfigureAwait(false);

                    return pirCertificate;
                }

                // Reached only when ProvisionDeviceAsync returned false. An exception skips this
                // line.
                DpsFailed = true;
                return null;
            }
            finally
            {
                lock (dpsLock)
                {
                    DpsInProgress = false;
                }
            }
        }

        /// <summary>
        /// Returns true only when the device is online, the service answered successfully with a
        /// response object, and that object was applied. When offline it returns false without
        /// logging or uploading. A failed or missing response triggers an awaited log upload before
        /// returning false.
        /// </summary>
        public async Task<bool> RequestGlobalConfigForCertificateRefresh()
        {
            bool successful = false;
            var configuration = ServiceUtil.Get<IConfiguration>();
            var phoneDao = Repository.Get<IPhoneDAO>();
            var cloudConfigDao = Repository.Get<ICloudConfigDataDAO>();
            string serialNumber = ServiceUtil.Get<IDevice>().SerialNumber;

            if (configuration.GetConnectivityStatus(false) != ConnectivityStatus.Offline)
            {
                // Request Global Config from service
                Log.Info(LogEnum.C1696);
                var azureRegUrl = cloudConfigDao.CloudConfigData.AzureRegistrationUrl;
                var azureToken = cloudConfigDao.CloudConfigData.AzureDataUrlBearerToken;

                // The serial number, current phone data, registration URL and bearer token are
                // sent together with the fixed "ICM" value.
                var webResponse = await this.merlinDotNetService.RequestGlobalConfigurationAsync(serialNumber, phoneDao.CurrentPhoneData, azureRegUrl, azureToken, "ICM").ConfigureAwait(false);
                if (webResponse != null)
                {
                    if (!webResponse.IsSuccessful() || webResponse.ResponseObject == null)
                    {
                        Log.Error(LogEnum.C1378);
                        Log.Verify(LogEnum.C1378);
                        await ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).ConfigureAwait(false);
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1652);
                        successful = ProcessGlobalConfigForCertificateRefresh(webResponse.ResponseObject);
                    }
                }
                else
                {
                    Log.Error(LogEnum.C1378);
                    Log.Verify(LogEnum.C1378);
                    await ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).ConfigureAwait(false);
                }
            }

            return successful;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Success needs a non-null response whose ResponseStatus is Successful and that carries a
        /// response object. Exceptions raised while sending are logged and leave the result
        /// unsuccessful.
        /// </summary>
        private async Task<CertificateRefreshResult> FetchPatientAppIdentityRecord()
        {
            var result = new CertificateRefreshResult()
            {
                IsSuccessful = false
            };

            var refreshParameters = GetRefreshParametersForPatientAppIdentityRecord();

            try
            {
                // The parameters are serialized to JSON and then passed through Utf8Encode and
                // Base64Encode. The relationship fetch uses the same chain.
                var encodedContent = JsonConvert.SerializeObject(refreshParameters)?.ToString().Utf8Encode().Base64Encode();
                var response = await RequestCertificateRefresh(encodedContent).ConfigureAwait(false);

                if (response != null && response.ResponseStatus == ResponseStatus.Successful && response.ResponseObject != null)
                {
                    result.IsSuccessful = true;
                    // Stores the record for ProcessPatientAppIdentityRecordRefreshMessageAsync,
                    // which receives it from the caller right after this method returns.
                    RefreshedPatientAppIdentityRecordIdentifier = response.ResponseObject.PatientAppIdentityRecord;

                    Log.Verify(LogEnum.C1511, new object[] { response.ResponseObject?.ToString(), response.ResponseCode });
                }
                else
                {
                    Log.Verify(LogEnum.C1510, new object[] { response?.ResponseObject?.ToString(), response?.ResponseCode });
                    // Replaces the result entirely, so IsRecoverable and CustomErrorCode come only
                    // from the error classification.
                    result = ProcessErrorResponse(response);
                    Log.Error(LogEnum.C1760, new object[] { result.IsRecoverable, result.CustomErrorCode });
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Exception encountered sending PIR Refresh request", ex);
            }

            // On any failure, including a caught exception, a log upload starts in the background.
            // The lambda blocks its own thread on the upload, while this method returns without
            // waiting.
            if (!result.IsSuccessful)
            {
                Action action = () => ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).GetAwaiter().GetResult();
                action.FireAndForget(null, "FetchPatientAppIdentityRecord");
            }

            return result;
        }

        /// <summary>
        /// Success here depends on HTTP 200 with a response object, not on ResponseStatus as in the
        /// identity record fetch. A null response is only logged, so the result carries no
        /// recoverability and PublishEventIfRequired publishes nothing for it.
        /// </summary>
        private async Task<CertificateRefreshResult> FetchRelationshipKeyRefresh()
        {
            var result = new CertificateRefreshResult()
            {
                IsSuccessful = false
            };

            var refreshParameters = GetRefreshParametersForRelationshipKey();

            try
            {
                var encodedContent = JsonConvert.SerializeObject(refreshParameters).ToString().Utf8Encode().Base64Encode();
                var response = await RequestCertificateRefresh(encodedContent).ConfigureAwait(false);

                if (response != null)
                {
                    if (response.ResponseCode == HttpStatusCode.OK && response.ResponseObject != null)
                    {
                        result.IsSuccessful = true;
                        RefreshedImdCredential = response.ResponseObject.PatientAppImdCredential;
                        Log.Verify(LogEnum.C1539, new object[] { response.ResponseObject?.ToString(), response.ResponseCode });
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1530, new object[] { response.ResponseObject?.ToString(), response.ResponseCode });
                        result = ProcessErrorResponse(response);
                        Log.Error(LogEnum.C1761, new object[] { result.IsRecoverable, result.CustomErrorCode });
                    }
                }
                else
                {
                    Log.Verify(LogEnum.C1536);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("Exception sending RelationshipKey Refresh", ex);
            }

            if (!result.IsSuccessful)
            {
                Action action = () => ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).GetAwaiter().GetResult();
                action.FireAndForget(null, "FetchRelationshipKeyRefresh");
            }

            return result;
        }

        /// <summary>
        /// Before sending, a missing endpoint or token triggers a global-config request. If that
        /// request fails, an Error/BadRequest response is built locally and the service is never
        /// called. After sending, a 401 triggers one global-config refresh and exactly one retry,
        /// whose response is returned as is. Example: 401, then the config refresh succeeds, then
        /// the retry returns 500; the 500 goes to the caller for classification.
        /// </summary>
        private async Task<WebResponse<CertificateRefreshResponse>> RequestCertificateRefresh(string encodedContent)
        {
            ICloudData cloudData = Repository.Get<ICloudDAO>().CloudData;
            if (string.IsNullOrEmpty(cloudData.AppConfig.ServerEnvironmentData.CertificateRefresh)
                || string.IsNullOrEmpty(cloudData.AppConfig.ServerEnvironmentData.CertificateRefreshToken))
            {
                Log.Info(LogEnum.C1699);
                bool globalUpdateSuccessful = await RequestGlobalConfigForCertificateRefresh().ConfigureAwait(false);
                if (!globalUpdateSuccessful)
                {
                    // This locally built response then goes through ProcessErrorResponse like any
                    // server error, so its recoverability depends on the BadRequest code.
                    return new WebResponse<CertificateRefreshResponse>(ResponseStatus.Error, null, HttpStatusCode.BadRequest, null);
                }
            }

            WebResponse<CertificateRefreshResponse> response = await merlinDotNetService.RequestCertificateRefreshAsync(encodedContent).ConfigureAwait(false);
            if (response != null)
            {
                if (response.ResponseStatus == ResponseStatus.Successful)
                {
                    return response;
                }
                else if (response.ResponseCode == HttpStatusCode.Unauthorized)
                {
                    Log.Error(LogEnum.C1698);
                    // If the config refresh fails, the original 401 response is returned
                    // unchanged.
                    bool globalUpdateSuccessful = await RequestGlobalConfigForCertificateRefresh().ConfigureAwait(false);
                    if (globalUpdateSuccessful)
                    {
                        response = await merlinDotNetService.RequestCertificateRefreshAsync(encodedContent).ConfigureAwait(false);
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Decodes the record only to check that CredentialExtractor finds a credential for the
        /// configured identifier. The encoded original, not the decoded text, is then staged under
        /// the refresh alias and provisioned. All exceptions are logged and swallowed, so a
        /// processing failure never reaches RefreshPatientAppIdentityRecordAsync.
        /// </summary>
        private async Task ProcessPatientAppIdentityRecordRefreshMessageAsync(string refreshedPatientAppIdentityRecord)
        {
            Log.Verify(LogEnum.C1690);
            try
            {
                if (string.IsNullOrEmpty(refreshedPatientAppIdentityRecord))
                {
                    Log.Debug(LogEnum.C1523);
                    return;
                }

                // Base64UrlSafeDecode followed by Utf8Decode reverses the encoding of the response
                // payload.
                var decodedString = refreshedPatientAppIdentityRecord.Base64UrlSafeDecode().Utf8Decode();

                if (decodedString != null)
                {
                    Log.Verify(LogEnum.C1691);
                    byte[] credential = CredentialExtractor.ExtractCredential(Repository.Get<ICloudConfigDataDAO>().CloudConfigData.PatientAppIdentityRecordIdentifier, decodedString, false);
                    if (credential != null)
                    {
                        // Staged before provisioning. ProvisionIoTHubDeviceForPirRefreshAsync
                        // promotes the value to the main alias only if provisioning succeeds.
                        ServiceUtil.Get<ISecurity>().SaveCertificate("PIRRefresh_AliasPatientAppIdentityRecord", refreshedPatientAppIdentityRecord);
                        Log.Verify(LogEnum.C1692);
                        var provisionedCertificate = await ProvisionIoTHubDeviceForPirRefreshAsync().ConfigureAwait(false);

                        // The logged flag is false both when provisioning failed and when it was
                        // skipped because another provisioning was running.
                        Log.Info(LogEnum.C1656, new object[] { provisionedCertificate != null });
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1693);
                    }
                }
                else
                {
                    Log.Verify(LogEnum.C1544);
                }
            }
            catch (JsonException ex)
            {
                Log.Exception("Failed to deserialize the PatientApp Identity Record Refresh message", ex);
            }
            catch (Exception ex)
            {
                Log.Exception("Failed to process the PatientApp Identity Record Refresh message", ex);
            }
        }

        /// <summary>
        /// Decodes the credential message and extracts the credential for the configured bond
        /// identifier, with the final flag set to true. It stores the result Base64-encoded in the
        /// certificate refresh data. That stored value is what makes later relationship refreshes
        /// return early. Exceptions are logged and swallowed.
        /// </summary>
        private void ProcessRelationshipRefreshMessage(string message)
        {
            Log.Verify(LogEnum.C0803);

            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    Log.Debug(LogEnum.C1536);
                    return;
                }

                var decodedString = message.Base64UrlSafeDecode().Utf8Decode();

                if (decodedString != null)
                {
                    Log.Verify(LogEnum.C0804);

                    var dao = Repository.Get<ICertificateRefreshDAO>();
                    byte[] relationshipCredential = CredentialExtractor.ExtractCredential(Repository.Get<ICloudConfigDataDAO>().CloudConfigData.BondCredentialIdentifier, decodedString, true);
                    if (relationshipCredential != null)
                    {
                        dao.CertificateRefreshData.RelationshipRefreshCredential = relationshipCredential.Base64Encode();
                        dao.Save();

                        Log.Verify(LogEnum.C0814);
                    }
                    else
                    {
                        Log.Verify(LogEnum.C1541);
                    }
                }
                else
                {
                    Log.Verify(LogEnum.C1542);
                }
            }
            catch (JsonException ex)
            {
                Log.Exception("Failed to deserialize the relationshipRefresh message", ex);
            }
            catch (Exception ex)
            {
                Log.Exception("Failed to process the relationshipRefresh message", ex);
            }
        }

        /// <summary>
        /// Suppresses only when the blanking period is positive, an attempt has been recorded, and
        /// fewer minutes than the period have passed. A period of 0 or less, or a default timestamp
        /// meaning no attempt yet, never suppresses. A last attempt later than the current time
        /// gives negative minutes and is suppressed.
        /// </summary>
        private bool ShouldSuppressCertificateRefresh(DateTimeOffset lastCertificateRefreshAttempt, int blankingPeriod)
        {
            if (blankingPeriod > 0 && 
                lastCertificateRefreshAttempt != default(DateTimeOffset))
            {
                var utcNow = DateTimeOffset.UtcNow;
                if (utcNow.Subtract(lastCertificateRefreshAttempt).TotalMinutes < blankingPeriod)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// AppTime is the current instant in Unix milliseconds. Only this request type carries a
        /// public key, produced by KeyPairPkcs10 for the main identity record alias and the Azure
        /// ID.
        /// </summary>
        private PatientAppIdentityRecordRefreshParameters GetRefreshParametersForPatientAppIdentityRecord()
        {
            var device = ServiceUtil.Get<IDevice>();
            var cloudDao = Repository.Get<ICloudDAO>();
            var security = ServiceUtil.Get<ISecurity>();
            var sharedDao = Repository.Get<ISharedDAO>();

            return new PatientAppIdentityRecordRefreshParameters
            {
                Type = "patientAppIdentityRenew",
                AzureId = cloudDao.CloudData.AppConfig?.AzureId,
                AppTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                UserRecordId = sharedDao.UserRecordId,
                DeviceSerialNo = device.SerialNumber,
                PublicKey = security.KeyPairPkcs10("AliasPatientAppIdentityRecord", cloudDao.CloudData.AppConfig?.AzureId)
            };
        }

        /// <summary>
        /// Unlike the identity record parameters, these carry no public key. The server side is
        /// asked only to renew the relationship key.
        /// </summary>
        private CertificateRefreshParameters GetRefreshParametersForRelationshipKey()
        {
            var device = ServiceUtil.Get<IDevice>();
            var cloudDao = Repository.Get<ICloudDAO>();
            var sharedDao = Repository.Get<ISharedDAO>();

            return new CertificateRefreshParameters
            {
                Type = "relationshipKeyRenew",
                AzureId = cloudDao.CloudData.AppConfig?.AzureId,
                AppTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                UserRecordId = sharedDao.UserRecordId,
                DeviceSerialNo = device.SerialNumber
            };
        }

        /// <summary>
        /// Always overwrites the refresh endpoint and token with the server's values. Of the three
        /// tuning values, it fills only those that are missing locally, so a locally present value
        /// is kept. When the server sends none, the fields become null, and the refresh methods
        /// fall back to their defaults of 90 and 15. Returns true whenever a response object was
        /// given.
        /// </summary>
        private bool ProcessGlobalConfigForCertificateRefresh(PhoneProfileResponse phoneProfileResponse)
        {
            bool successful = false;
            ICloudDAO cloudDao = Repository.Get<ICloudDAO>();
            CertificateRefreshConfig existingCertificateRefreshConfig = cloudDao.CloudData.AzureConfig?.CertificateRefreshConfig;

            if (phoneProfileResponse != null)
            {
                cloudDao.CloudData.AppConfig.ServerEnvironmentData.CertificateRefresh = phoneProfileResponse.AppConfig.ServerEnvironmentData.CertificateRefresh;
                cloudDao.CloudData.AppConfig.ServerEnvironmentData.CertificateRefreshToken = phoneProfileResponse.AppConfig.ServerEnvironmentData.CertificateRefreshToken;

                if (existingCertificateRefreshConfig == null)
                {
                    // Creates the Azure config only if it is absent, and always creates a new
                    // refresh config. That is why all three values are copied in this case.
                    cloudDao.CloudData.AzureConfig = cloudDao.CloudData.AzureConfig ?? new AzureConfigData();
                    cloudDao.CloudData.AzureConfig.CertificateRefreshConfig = new CertificateRefreshConfig();
                }

                if (existingCertificateRefreshConfig == null || !existingCertificateRefreshConfig.CertificateRefreshBlankingPeriod.HasValue)
                {
                    cloudDao.CloudData.AzureConfig.CertificateRefreshConfig.CertificateRefreshBlankingPeriod = phoneProfileResponse.AzureConfig.CertificateRefreshConfig?.CertificateRefreshBlankingPeriod;
                }

                if (existingCertificateRefreshConfig == null || !existingCertificateRefreshConfig.RefreshPIRThreshold.HasValue)
                {
                    cloudDao.CloudData.AzureConfig.CertificateRefreshConfig.RefreshPIRThreshold = phoneProfileResponse.AzureConfig.CertificateRefreshConfig?.RefreshPIRThreshold;
                }

                if (existingCertificateRefreshConfig == null || !existingCertificateRefreshConfig.RefreshRelationshipThreshold.HasValue)
                {
                    cloudDao.CloudData.AzureConfig.CertificateRefreshConfig.RefreshRelationshipThreshold = phoneProfileResponse.AzureConfig.CertificateRefreshConfig?.RefreshRelationshipThreshold;
                }
                cloudDao.Save();
                successful = true;
            }

            return successful;
        }

        /// <summary>
        /// Classifies a failed response in this order: recoverable HTTP codes, unrecoverable HTTP
        /// codes, 500, then anything else, which counts as unrecoverable. A 500 is recoverable
        /// unless it carries a custom error code. Known recoverable custom codes stay recoverable;
        /// any other custom code is unrecoverable. Example: a 500 with an unlisted custom code
        /// gives IsRecoverable false, with CustomErrorCode set and logged.
        /// </summary>
        private CertificateRefreshResult ProcessErrorResponse(WebResponse<CertificateRefreshResponse> response)
        {
            var result = new CertificateRefreshResult()
            {
                IsSuccessful = false
            };

            if (CertificateRefreshUtility.RecoverableHttpErrorCodes.Contains(response.ResponseCode))
            {
                result.IsRecoverable = true;
            }
            else if (CertificateRefreshUtility.UnrecoverableHttpErrorCodes.Contains(response.ResponseCode))
            {
                result.IsRecoverable = false;
            }
            else if (response.ResponseCode == HttpStatusCode.InternalServerError)
            {
                //NOTE - 500s are recoverable unless there is a custom error code that says otherwise
                result.IsRecoverable = true;
                if (response.DotNetCustomError != null)
                {
                    var customCode = response.DotNetCustomError.Code;
                    // CustomErrorCode is set only on this 500 path. Every other result leaves it
                    // at its initial value.
                    result.CustomErrorCode = customCode;
                    if (CertificateRefreshUtility.RecoverableCustomErrorCodes.Contains(customCode))
                    {
                        result.IsRecoverable = true;
                    }
                    else if (CertificateRefreshUtility.UnrecoverableCustomErrorCodes.Contains(customCode))
                    {
                        result.IsRecoverable = false;
                    }
                    else
                    {
                        result.IsRecoverable = false;
                        Log.Info(LogEnum.C1762, new object[] { response.ResponseCode, customCode });
                    }
                }
            }
            else
            {
                result.IsRecoverable = false;
                Log.Info(LogEnum.C1762, new object[] { response.ResponseCode, null });
            }

            // Every branch above assigns IsRecoverable, so the fallback value is never used here.
            if (result.IsRecoverable.GetValueOrDefault(true))
            {
                Log.Verify(LogEnum.C1773);
            }
            else
            {
                Log.Verify(LogEnum.C1774);
            }

            return result;
        }

        /// <summary>
        /// Successful or recoverable results publish a status-changed event. An unrecoverable
        /// result publishes a bond-lost event with an error code when the credential of that type
        /// has expired, and a status-changed event otherwise. An unsuccessful result with no
        /// recoverability set publishes nothing. Example: an unrecoverable error on a still-valid
        /// credential gives a status-changed event.
        /// </summary>
        private void PublishEventIfRequired(CertificateRefreshType certificateRefreshType, CertificateRefreshResult result)
        {
            if (result != null && (result.IsSuccessful ||
                (result.IsRecoverable.HasValue && result.IsRecoverable.Value)))
            {
                //If refresh was successful or a recoverable error encountered, publish status changed event
                Log.Info(LogEnum.C1763);
                ServiceUtil.Get<IEvent>().Publish(new CertificateRefreshStatusChangedEvent());
            }
            else if (result != null && result.IsRecoverable.HasValue && !result.IsRecoverable.GetValueOrDefault(false))
            {
                //If this is an unrecoverable error, publish bond lost event if credential has expired, otherwise publish the status changed event
                if (CertificateRefreshUtility.CredentialHasExpired(certificateRefreshType))
                {
                    // The error code is looked up per refresh type, so the identity record and
                    // relationship failures are reported with their own codes.
                    var errorCode = CertificateRefreshUtility.GetErrorCodeForRemoteMonitoring(certificateRefreshType);
                    Log.Info(LogEnum.C1768);
                    ServiceUtil.Get<IEvent>().Publish(new CertificateRefreshBondLostEvent(errorCode));
                }
                else
                {
                    Log.Info(LogEnum.C1763);
                    ServiceUtil.Get<IEvent>().Publish(new CertificateRefreshStatusChangedEvent());
                }
            }
        }
        #endregion

        #region Static Properties

        /// <summary>
        /// PublicationOnly permits concurrent construction but publishes one instance. The
        /// constructor only creates the lock objects, so discarded instances affect nothing else.
        /// </summary>
        private static Lazy<ICertificateRefreshService> instance =
            new Lazy<ICertificateRefreshService>(() => new CertificateRefreshService(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        #endregion
    }
}
