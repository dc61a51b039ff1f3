/*
 * Fetches a signed configuration payload from a CDN URL and applies one chosen environment to the
 * persisted cloud, cloud config and log upload data. Call SetBearerTokens and SetScopeId first.
 * SetAzureEnvironment copies the stored token and scope id, and it enumerates the pre-bonding
 * token dictionary, so that dictionary must be set. To apply an environment, the code picks a
 * region mapping from the country in the phone locale, falling back to the default mapping. It
 * then joins base URLs with endpoint paths, registers pinned certificates and saves the three DAOs
 * at the end.
 */
using Cytebex.Core.Data;
using Cytebex.Platform.Data;
using Cytebex.Platform.Web;
using Cytebex.Shared.CDNService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.LogUploadService.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Cytebex.Core.Logging;

namespace Cytebex.Shared.CDNService
{
    public class CDNService : ICDNService
    {
        /// <summary>
        /// PublicationOnly means that on a concurrent first access several instances may be
        /// constructed, but only one is published and every caller gets that one.
        /// </summary>
        private static readonly Lazy<ICDNService> instance =
            new Lazy<ICDNService>(() =>
            {
                return new CDNService();
            }, LazyThreadSafetyMode.PublicationOnly);

        public static ICDNService SharedInstance => instance.Value;

        /// <summary>
        /// Keys are matched as case-insensitive substrings of a pre-bonding base URL in
        /// GetPrebondingLogBearerToken.
        /// </summary>
        Dictionary<string, string> prebondingLogURLBearerTokens;

        /// <summary>
        /// Copied unchanged into CloudConfigData.AzureDataUrlBearerToken each time
        /// SetAzureEnvironment succeeds past region selection.
        /// </summary>
        string azureDataURLBearerToken;

        /// <summary>
        /// Written to CloudConfigData.ScopeId by SetAzureEnvironment, instead of the scope id in
        /// the environment's ProvisioningServiceInfo.
        /// </summary>
        string scopeId;

        /// <summary>
        /// Only keeps both values in fields; nothing is persisted until SetAzureEnvironment saves.
        /// </summary>
        public void SetBearerTokens(string azureDataURLBearerToken, Dictionary<string, string> prebondingLogURLBearerTokens)
        {
            this.azureDataURLBearerToken = azureDataURLBearerToken;
            this.prebondingLogURLBearerTokens = prebondingLogURLBearerTokens;
        }

        public void SetScopeId(string scopeId)
        {
            this.scopeId = scopeId;
        }

        /// <summary>
        /// Makes a request to the CDN server for the current Azure configuration.
        /// </summary>
        /// <param name="cdnUrl">The complete CDN request url for the configuration.</param>
        /// <returns>A CDN response object if the request succeeds, null otherwise.</returns>
        public async Task<CDNResponse> RequestAzureConfiguration(string cdnUrl)
        {
            // GetUrl returns its argument unchanged, so this is null only when cdnUrl is null.
            string url = GetUrl(cdnUrl);
            if (url == null)
            {
                // The logged value is always null on this path.
                Log.Debug(LogEnum.C1371, url);
                return null;
            }

            var webUrl = Cytebex.Core.Repository.ServiceUtil.Get<IWeb>().BuildUrl(url);
            var remotePlatformConfigData =
                Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;

            // Timeout and retry count come from the remote platform config; reading .Value on an
            // unset nullable int throws InvalidOperationException.
            WebResponse<CDNResponse> response =
                await Cytebex.Core.Repository.ServiceUtil.Get<IWeb>().ExecuteAsync<CDNResponse>(
                    HttpMethod.Get,
                    new Uri(webUrl),
                    CancellationToken.None,
                    TimeSpan.FromSeconds(remotePlatformConfigData.GeneralHttpRequestTimeout.Value),
                    retryCount: remotePlatformConfigData.GeneralHttpRequestRetryCount.Value).
                    ConfigureAwait(false);

            // A null response and an unsuccessful one both end in a null result.
            if (response?.IsSuccessful() == true)
            {
                return response.ResponseObject;
            }

            return null;
        }

        /// <summary>
        /// Sets the environment configuration for the CDN components. Also sets
        /// pinned certs for the urls. Environments should be filtered for device type already.
        /// 
        /// Note: This method can only set up things that can be overwritten after each update. For example, 
        /// logs, message queue and provisioning service urls. 
        /// </summary>
        /// <param name="azureEnvironment">An azure environment configuration.</param>
        /// <returns>True on success.</returns>
        public bool SetAzureEnvironment(Data.Environment azureEnvironment)
        {
            var web = Cytebex.Core.Repository.ServiceUtil.Get<IWeb>();
            var phoneDAO = Repository.Get<IPhoneDAO>();
            var cloudDAO = Repository.Get<ICloudDAO>();
            var cloudConfigDAO = Repository.Get<ICloudConfigDataDAO>();
            var cloudData = cloudDAO.CloudData;

            Log.Debug(LogEnum.C1373);

            // Returning here happens before any data is changed, so nothing is modified or saved.
            if (azureEnvironment == null)
            {
                return false;
            }

            // Set up content
            cloudData.Content = new Shared.Data.Content();

            // Content was just replaced with a new object, so no field from a previously applied
            // environment survives.
            cloudData.Content.UnsupportedLocaleRemapping = azureEnvironment.UnsupportedLocaleRemapping;

            cloudData.Content.ContentUrls = new ContentUrls(
                azureEnvironment.Eula,
                azureEnvironment.Privacy,
                azureEnvironment.Faq,
                azureEnvironment.Demo,
                azureEnvironment.Strings);

            // The region is chosen by phone locale country, with the default mapping as fallback.
            // With no match and no default, the method returns false. The new Content is then left
            // only in memory, because the Save calls at the end are never reached.
            var urlRegion = GetUrlRegionMapping(azureEnvironment.UrlRegionMapping);
            if(urlRegion == null)
            {
                Log.Debug(LogEnum.C1666);
                return false;
            }


            // This is plain string concatenation: base "B" plus path "P" gives "BP", so any
            // separator must already be present in one of the two parts.
            cloudConfigDAO.CloudConfigData.AzureRegistrationUrl = urlRegion.AzureDataEndpointDetails.URL + azureEnvironment.AzuredataEndpoint;
            cloudConfigDAO.CloudConfigData.AzurePinning = urlRegion.AzureDataEndpointDetails.PinningHash;
            cloudConfigDAO.CloudConfigData.AppVersionFileURL = azureEnvironment.AppVersionFileURL;

            var logUploadDao = Repository.Get<ILogUploadDAO>();
           

            cloudConfigDAO.CloudConfigData.AzureDataUrlBearerToken = this.azureDataURLBearerToken;

            // The token is found by matching the region's pre-bonding base URL against the
            // dictionary keys; the result is empty when no key matches.
            var tokenBearer = GetPrebondingLogBearerToken(urlRegion.PreBondingEndpointDetails.URL);
            if (!string.IsNullOrEmpty(tokenBearer))
            {
                // The selected region's pre-bonding endpoint is used only when a token exists for
                // it.
                logUploadDao.PrebondingLogUrl = urlRegion.PreBondingEndpointDetails.URL + azureEnvironment.PrebondingLogEndpoint;
                logUploadDao.PrebondingLogUrlPinningHash = urlRegion.PreBondingEndpointDetails.PinningHash;
                logUploadDao.PrebondingLogUrlBearerToken = tokenBearer;
            }
            else
            {
                // Otherwise the default mapping's endpoint is used, and its token is stored even
                // if the lookup returns an empty string.
                var defaultUrlRegion = GetDefaultUrlRegionMapping(azureEnvironment.UrlRegionMapping);

                if (defaultUrlRegion != null)
                {
                    logUploadDao.PrebondingLogUrl = defaultUrlRegion.PreBondingEndpointDetails.URL + azureEnvironment.PrebondingLogEndpoint;
                    logUploadDao.PrebondingLogUrlPinningHash = defaultUrlRegion.PreBondingEndpointDetails.PinningHash;
                    tokenBearer = GetPrebondingLogBearerToken(defaultUrlRegion.PreBondingEndpointDetails.URL);
                    logUploadDao.PrebondingLogUrlBearerToken = tokenBearer;
                }
                else
                {
                    // With no default mapping, the three pre-bonding log fields keep whatever
                    // values they already had.
                    Log.Error(LogEnum.C1680);
                }
            }

            // A certificate is pinned only when both the URL and the hash are non-null; the same
            // check is applied to the pre-bonding log URL below.
            if (cloudConfigDAO.CloudConfigData.AzureRegistrationUrl != null &&
                cloudConfigDAO.CloudConfigData.AzurePinning != null)
            {
                web.AddPinnedCertificate(new PinnedCertificate(cloudConfigDAO.CloudConfigData.AzureRegistrationUrl,
                    cloudConfigDAO.CloudConfigData.AzurePinning));
            }

            if (logUploadDao.PrebondingLogUrl != null && logUploadDao.PrebondingLogUrlPinningHash != null)
            {
                web.AddPinnedCertificate(new PinnedCertificate(logUploadDao.PrebondingLogUrl, logUploadDao.PrebondingLogUrlPinningHash));
            }

            // ProvisioningServiceInfo must be non-null here, or this line throws.
            cloudConfigDAO.CloudConfigData.GlobalEndpoint = azureEnvironment.ProvisioningServiceInfo.GlobalEndpoint;
            cloudConfigDAO.CloudConfigData.ScopeId = this.scopeId;

            // All three saves run only on the success path, so every early false return persists
            // nothing.
            cloudDAO.Save();
            cloudConfigDAO.Save();
            logUploadDao.Save();

            return true;
        }

        /// <summary>
        /// The country is the last hyphen-separated part of the locale: "en-US" gives "US", and
        /// "zh-Hans-CN" gives "CN". The first mapping whose non-null Countries list contains that
        /// country, ignoring case, is chosen. A locale without a hyphen, or a country that matches
        /// nothing, falls through to the default mapping.
        /// </summary>
        UrlRegionMapping GetUrlRegionMapping(List<UrlRegionMapping> urlRegionMappings)
        {

            var phoneDAO = Repository.Get<IPhoneDAO>();

            UrlRegionMapping urlRegion = null;

            string locale = phoneDAO.CurrentPhoneData.Locale;
            string country = string.Empty;

            if (locale.Contains("-"))
            {
                string[] parts = locale.Split('-');
                country = parts[parts.Length - 1];

                //Countries can be null in case of default url_region_mapping
                foreach (var region in urlRegionMappings)
                {
                    if (region.Countries != null)
                    {
                        if (region.Countries.Contains(country, StringComparer.OrdinalIgnoreCase))
                        {
                            urlRegion = region;
                            break;
                        }
                    }
                }
            }
            
            if(urlRegion == null)
            {
               urlRegion = GetDefaultUrlRegionMapping(urlRegionMappings);

            }

            return urlRegion;
        }


        /// <summary>
        /// Returns the first mapping whose Default flag is true, or null when there is none or the
        /// list is empty.
        /// </summary>
        UrlRegionMapping GetDefaultUrlRegionMapping(List<UrlRegionMapping> urlRegionMappings)
        {
            UrlRegionMapping urlRegion = null;
            foreach (var region in urlRegionMappings)
            {
                if (region.Default)
                {
                    urlRegion = region;
                    break;
                }
            }

            return urlRegion;
        }

        string GetUrl(string url)
        {
            return url;
        }

        /// <summary>
        /// Returns the value of the first entry whose key occurs in the URL, ignoring case, or an
        /// empty string when none matches. If several keys match, the winner depends on the
        /// dictionary's enumeration order.
        /// </summary>
        string GetPrebondingLogBearerToken(string preBondingLogURL)
        {
            string token = string.Empty;

            foreach (var item in this.prebondingLogURLBearerTokens)
            {
                if(preBondingLogURL.Contains(item.Key,StringComparison.InvariantCultureIgnoreCase))
                {
                    token = item.Value;
                    break;
                }
            }

            return token;
        }
    }
}
