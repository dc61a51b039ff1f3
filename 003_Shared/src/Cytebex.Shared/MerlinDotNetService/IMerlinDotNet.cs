using System.Threading.Tasks;
using Cytebex.Platform.Azure;
using Cytebex.Platform.Web;
using Cytebex.Shared.Data;
using Cytebex.Shared.MerlinDotNetService.Data;
using System;
using System.Threading;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.InAppUpdateService.Data;
using Cytebex.Shared.LogUploadService.LogListeners;

namespace Cytebex.Shared.MerlinDotNetService;

/// <summary>
/// Backend client handed to each service's Initialize. Upload and app-version calls take their URL
/// as an argument. The others take none, so their target comes from elsewhere, with
/// ServerEnvironment being the endpoint set this interface exposes.
/// </summary>
public interface IMerlinDotNet
{
    IServerEnvironmentData ServerEnvironment { get; set; }

    /// <summary>
    /// Asynchronously retrieves the Global Configuration information
    /// This function is for the POST /connect/{serialNumber} endpoint of the API.
    /// </summary>
    /// <param name="serialNumber"> The SN for ICM device </param>
    /// <param name="phoneData"> Data for ICM phone </param>
    /// <param name="azureRegistrationUrl"> Url for azure registration </param>
    /// <param name="azureDataUrlBearerToken"> Bearer token for azure data </param>
    /// <param name="deviceType"> Apple (or android) </param>
    /// <returns>A <see cref="PhoneProfileResponse"/> object containing Global Configuration information.</returns>
    Task<WebResponse<PhoneProfileResponse>> RequestGlobalConfigurationAsync(
        string serialNumber,
        IPhoneData phoneData,
        string azureRegistrationUrl,
        string azureDataUrlBearerToken,
        string deviceType);

    /// <summary>
    /// The constraint lets callers ask for a type derived from RequestActivationCodeResponse, and
    /// the token lets the call be cancelled.
    /// </summary>
    Task<WebResponse<T>> ValidatePatientAsync<T>(string serialNumber, DateTime dateOfBirth, string pkiSignatureId, long platformId, CancellationToken cancellationToken) where T : RequestActivationCodeResponse;

    /// <summary>
    /// userRecordId is a string here but a long in IRequestActivationCodeResponse and ISharedData,
    /// so callers must convert it.
    /// </summary>
    Task<WebResponse<T>> RequestActivationCodeAsync<T>(string contactType, string userRecordId, CancellationToken cancellationToken) where T : RequestActivationCodeResponse;

    Task<bool> UploadSessionRecordAsync(string merlinDotNetFileUploadUrl, string fileName, string fileContent);

    Task<bool> SendPreBondingLogsAsync(string encodedUserDeviceInfo, ZipInfo zipInfo);

    Task<bool> SendPostBondingLogsAsync(string encodedUserDeviceInfo, ZipInfo zipInfo);
        
    Task<WebResponse<CertificateRefreshResponse>> RequestCertificateRefreshAsync(string encodedContent);

    /// <summary>
    /// Shared functionality to query the MerlinDotNet for the latest
    /// application version info from the server. Overriding classes will call
    /// this method to update their copy of app version info on the server
    /// </summary>
    /// <param name="applicationStoreAppVersionUrl">URL to fetch data from</param>
    Task<WebResponse<AppVersionResponse>> FetchAppVersionFromServer(string applicationStoreAppVersionUrl);

    Task<WebResponse<string>> RefreshPushNotificationTokenAsync(string encodedContent);

    #region Mocking

    /// <summary>
    /// Each mock takes the response object to hand back; isInternalServerError defaults to false.
    /// </summary>
    Task<WebResponse<T>> MockValidatePatientAsync<T>(bool pkiKey, T mockValidateResponse, bool isInternalServerError = false) where T : RequestActivationCodeResponse;
        
    Task<WebResponse<T>> MockRequestActivationCodeAsync<T>(T mockResponse, bool isInternalServerError = false) where T : RequestActivationCodeResponse;

    #endregion
}
