using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Data;
using Cytebex.Platform.Security;
using Cytebex.Platform.Web;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.InAppUpdateService.Data;
using Cytebex.Shared.LogUploadService.Data;
using Cytebex.Shared.LogUploadService.LogListeners;
using Cytebex.Shared.MerlinDotNetService.Data;
using Cytebex.Shared.PushNotificationService.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.MerlinDotNetService;

/// <summary>
/// The Merlin.net client: every call of <see cref="IMerlinDotNet"/> over <see cref="IWeb"/>.
/// </summary>
/// <remarks>
/// A path of <see cref="ServerEnvironment"/> is joined to its Url (SecureUrl for the post-bonding logs); an absolute
/// one (http:// or https://) is taken as it is. The Authorization header per <see cref="AuthHeaderType"/> is
/// "Bearer &lt;token&gt;": Private the token the caller gives (the azure data URL bearer token), Public
/// ServerEnvironment.PublicToken, RefreshToken ServerEnvironment.CertificateRefreshToken, LogToken the pre-bonding
/// log token of <see cref="ILogUploadDAO"/>; None sends no header (the endpoint takes the app's client certificate,
/// or is public).
/// <list type="bullet">
/// <item>POST {azureRegistrationUrl}/connect/{serialNumber}, Private: the phone data's JSON plus "deviceType" → <see cref="PhoneProfileResponse"/>.</item>
/// <item>POST Url+Validate, Public: {deviceSerialNumber, dateOfBirth (yyyy-MM-dd), pkiSignatureId (the app's PKCS#10
/// request for its identity record, base64 DER, or null), platformId, publicKey (the raw EC public key of
/// "AliasAppEcKeyPair", base64)} → <see cref="RequestActivationCodeResponse"/>.</item>
/// <item>POST Url+ActivationCode, Public: {contactType, userRecordId} → <see cref="RequestActivationCodeResponse"/>.</item>
/// <item>POST {fileUploadUrl}?fileName=..., None: the session record wrapper JSON.</item>
/// <item>POST {prebondingLogUrl}?fileName=..., LogToken, and POST SecureUrl+PostBondingLogUpload?fileName=..., None:
/// the zip (application/zip), with the encoded user device info in the header <see cref="UserDeviceInfoHeader"/>.</item>
/// <item>POST Url+CertificateRefresh, RefreshToken: {signature, encodedContent} → <see cref="CertificateRefreshResponse"/>.</item>
/// <item>POST Url+PushNotificationTokenRefresh, RefreshToken: {signature, encodedContent} → text.</item>
/// <item>GET {applicationStoreAppVersionUrl}, None → <see cref="AppVersionResponse"/>.</item>
/// </list>
/// A signature is base64 of SHA256withECDSA (DER) by the key of "AliasPatientAppIdentityRecord" over the UTF-8 of
/// encodedContent.
/// </remarks>
public class MerlinDotNet : IMerlinDotNet
{
    /// <summary>
    /// The header that carries the encoded user device info of a log upload.
    /// </summary>
    public const string UserDeviceInfoHeader = "userDeviceInfo";

    private IServerEnvironmentData serverEnvironment;

    /// <summary>
    /// The environment set, or when none is set, the one the cloud data holds.
    /// </summary>
    public IServerEnvironmentData ServerEnvironment
    {
        get => serverEnvironment ?? Repository.Get<ICloudDAO>()?.CloudData?.AppConfig?.ServerEnvironmentData;
        set => serverEnvironment = value;
    }

    public Task<WebResponse<PhoneProfileResponse>> RequestGlobalConfigurationAsync(string serialNumber, IPhoneData phoneData,
        string azureRegistrationUrl, string azureDataUrlBearerToken, string deviceType)
    {
        var body = phoneData != null ? JObject.FromObject(phoneData) : new JObject();
        body["deviceType"] = deviceType;

        var url = string.IsNullOrEmpty(azureRegistrationUrl) || string.IsNullOrEmpty(serialNumber)
            ? null
            : Combine(azureRegistrationUrl, "connect/" + Uri.EscapeDataString(serialNumber));

        return SendAsync<PhoneProfileResponse>(HttpMethod.Post, url, AuthHeaderType.Private, Json(body),
            token: azureDataUrlBearerToken);
    }

    public Task<WebResponse<T>> ValidatePatientAsync<T>(string serialNumber, DateTime dateOfBirth, string pkiSignatureId,
        long platformId, CancellationToken cancellationToken) where T : RequestActivationCodeResponse
    {
        var body = new JObject
        {
            ["deviceSerialNumber"] = serialNumber,
            ["dateOfBirth"] = dateOfBirth.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["pkiSignatureId"] = pkiSignatureId,
            ["platformId"] = platformId,
            ["publicKey"] = ServiceUtil.Get<ISecurity>().EcRawPublicKey(SharedConstants.AliasAppEcKeyPair)
        };

        return SendAsync<T>(HttpMethod.Post, Combine(ServerEnvironment?.Url, ServerEnvironment?.Validate),
            AuthHeaderType.Public, Json(body), cancellationToken: cancellationToken);
    }

    public Task<WebResponse<T>> RequestActivationCodeAsync<T>(string contactType, string userRecordId,
        CancellationToken cancellationToken) where T : RequestActivationCodeResponse
    {
        var body = new JObject
        {
            ["contactType"] = contactType,
            ["userRecordId"] = userRecordId
        };

        return SendAsync<T>(HttpMethod.Post, Combine(ServerEnvironment?.Url, ServerEnvironment?.ActivationCode),
            AuthHeaderType.Public, Json(body), cancellationToken: cancellationToken);
    }

    public async Task<bool> UploadSessionRecordAsync(string merlinDotNetFileUploadUrl, string fileName, string fileContent)
    {
        var content = new StringContent(fileContent ?? string.Empty, Encoding.UTF8, "application/json");
        var response = await SendAsync<string>(HttpMethod.Post, WithFileName(merlinDotNetFileUploadUrl, fileName),
            AuthHeaderType.None, content).ConfigureAwait(false);

        return response?.IsSuccessful() == true;
    }

    public Task<bool> SendPreBondingLogsAsync(string encodedUserDeviceInfo, ZipInfo zipInfo)
    {
        return SendLogsAsync(Repository.Get<ILogUploadDAO>()?.PrebondingLogUrl, AuthHeaderType.LogToken, encodedUserDeviceInfo, zipInfo);
    }

    public Task<bool> SendPostBondingLogsAsync(string encodedUserDeviceInfo, ZipInfo zipInfo)
    {
        return SendLogsAsync(Combine(ServerEnvironment?.SecureUrl, ServerEnvironment?.PostBondingLogUpload), AuthHeaderType.None,
            encodedUserDeviceInfo, zipInfo);
    }

    public Task<WebResponse<CertificateRefreshResponse>> RequestCertificateRefreshAsync(string encodedContent)
    {
        var body = new CertificateRefreshRequestBody
        {
            Signature = Sign(encodedContent),
            EncodedContent = encodedContent
        };

        return SendAsync<CertificateRefreshResponse>(HttpMethod.Post,
            Combine(ServerEnvironment?.Url, ServerEnvironment?.CertificateRefresh), AuthHeaderType.RefreshToken, Json(body));
    }

    public Task<WebResponse<AppVersionResponse>> FetchAppVersionFromServer(string applicationStoreAppVersionUrl)
    {
        return SendAsync<AppVersionResponse>(HttpMethod.Get, applicationStoreAppVersionUrl, AuthHeaderType.None);
    }

    public Task<WebResponse<string>> RefreshPushNotificationTokenAsync(string encodedContent)
    {
        var body = new PushNotificationTokenRefreshBody
        {
            Signature = Sign(encodedContent),
            EncodedContent = encodedContent
        };
        var path = (ServerEnvironment as ServerEnvironmentData)?.PushNotificationTokenRefresh;

        return SendAsync<string>(HttpMethod.Post, Combine(ServerEnvironment?.Url, path), AuthHeaderType.RefreshToken, Json(body));
    }

    #region Mocking

    public Task<WebResponse<T>> MockValidatePatientAsync<T>(bool pkiKey, T mockValidateResponse, bool isInternalServerError = false)
        where T : RequestActivationCodeResponse
    {
        Log.Info(LogEnum.C1728, nameof(MockValidatePatientAsync), pkiKey, isInternalServerError);
        return Task.FromResult(MockResponse(mockValidateResponse, isInternalServerError));
    }

    public Task<WebResponse<T>> MockRequestActivationCodeAsync<T>(T mockResponse, bool isInternalServerError = false)
        where T : RequestActivationCodeResponse
    {
        Log.Info(LogEnum.C1728, nameof(MockRequestActivationCodeAsync), null, isInternalServerError);
        return Task.FromResult(MockResponse(mockResponse, isInternalServerError));
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Sends one request through <see cref="IWeb"/>; a URL that is missing or not absolute gives an error response
    /// with status 400 without a request.
    /// </summary>
    private async Task<WebResponse<T>> SendAsync<T>(HttpMethod method, string url, AuthHeaderType authHeaderType,
        HttpContent content = null, NameValueCollection headers = null, string token = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (!IsAbsoluteHttpUrl(url))
        {
            Log.Error(LogEnum.C1724, nameof(SendAsync), method, url);
            return new WebResponse<T>(ResponseStatus.Error, null, HttpStatusCode.BadRequest);
        }

        if (headers == null)
        {
            headers = new NameValueCollection();
        }

        var authorization = Authorization(authHeaderType, token);
        if (authorization != null)
        {
            headers["Authorization"] = authorization;
        }

        Log.Info(LogEnum.C1725, nameof(SendAsync), method, url, authHeaderType);
        var remoteConfig = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData;
        var response = await ServiceUtil.Get<IWeb>().ExecuteAsync<T>(method, new Uri(url), cancellationToken,
            TimeSpan.FromSeconds(remoteConfig.GeneralHttpRequestTimeout.Value), headers, content,
            remoteConfig.GeneralHttpRequestRetryCount.Value).ConfigureAwait(false);
        Log.Info(LogEnum.C1726, nameof(SendAsync), url, response?.ResponseStatus, response?.ResponseCode, response?.DotNetCustomError?.Code);

        return response;
    }

    private async Task<bool> SendLogsAsync(string url, AuthHeaderType authHeaderType, string encodedUserDeviceInfo, ZipInfo zipInfo)
    {
        if (zipInfo?.ZipContentData == null || zipInfo.ZipContentData.Length == 0)
        {
            Log.Error(LogEnum.C1727, nameof(SendLogsAsync), zipInfo?.ZipFileName);
            return false;
        }

        var content = new ByteArrayContent(zipInfo.ZipContentData);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

        var headers = new NameValueCollection();
        if (!string.IsNullOrEmpty(encodedUserDeviceInfo))
        {
            headers[UserDeviceInfoHeader] = encodedUserDeviceInfo;
        }

        var response = await SendAsync<string>(HttpMethod.Post, WithFileName(url, zipInfo.ZipFileName), authHeaderType, content,
            headers).ConfigureAwait(false);

        return response?.IsSuccessful() == true;
    }

    private string Authorization(AuthHeaderType authHeaderType, string token)
    {
        token = authHeaderType switch
        {
            AuthHeaderType.Private => token,
            AuthHeaderType.Public => ServerEnvironment?.PublicToken,
            AuthHeaderType.RefreshToken => ServerEnvironment?.CertificateRefreshToken,
            AuthHeaderType.LogToken => Repository.Get<ILogUploadDAO>()?.PrebondingLogUrlBearerToken,
            _ => null
        };

        return string.IsNullOrEmpty(token) ? null : "Bearer " + token;
    }

    private static string Sign(string encodedContent)
    {
        return ServiceUtil.Get<ISecurity>().Sign(SharedConstants.AliasPatientAppIdentityRecord, (encodedContent ?? string.Empty).Utf8Encode())
            .Base64Encode();
    }

    private static StringContent Json(object body)
    {
        return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
    }

    private static string WithFileName(string url, string fileName)
    {
        return IsAbsoluteHttpUrl(url)
            ? ServiceUtil.Get<IWeb>().BuildUrl(url, new[] { new KeyValuePair<string, string>("fileName", fileName ?? string.Empty) })
            : null;
    }

    private static string Combine(string baseUrl, string path)
    {
        if (string.IsNullOrEmpty(path) || IsAbsoluteHttpUrl(path))
        {
            return path;
        }

        return string.IsNullOrEmpty(baseUrl) ? null : baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    private static bool IsAbsoluteHttpUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private static WebResponse<T> MockResponse<T>(T response, bool isInternalServerError) where T : class
    {
        return isInternalServerError
            ? new WebResponse<T>(ResponseStatus.Error, null, HttpStatusCode.InternalServerError)
            : new WebResponse<T>(ResponseStatus.Successful, response, HttpStatusCode.OK);
    }

    #endregion
}
