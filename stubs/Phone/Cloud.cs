// Stand-in for the app's setup, content and settings screens, which this slice does not hold: each command
// makes the calls into the app that those screens make, and returns what came back.
using System.Globalization;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Platform.Security;
using Cytebex.Shared;
using Cytebex.Shared.CDNService;
using Cytebex.Shared.CDNService.Data;
using Cytebex.Shared.ContentService;
using Cytebex.Shared.Data;
using Cytebex.Shared.InAppUpdateService;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.MerlinDotNetService.Data;
using Cytebex.Shared.PushNotificationService;
using Cytebex.Shared.Utilities;
using Newtonsoft.Json;

namespace Cytebex.Phone;

public static class Cloud
{
    /// <summary>The date of birth the patients of the phone's setup have at the clinic and give on the setup screen</summary>
    public static readonly DateTime DateOfBirth = new(1950, 1, 1);

    /// <summary>The server's record of the patient the app is set up for (by the azure id the app keeps), or null</summary>
    public static Stubs.Merlin.PatientRecord Patient => Phone.Server.FindPatientByAzureId(Repository.Get<ICloudDAO>().CloudData.AppConfig?.AzureId);

    /// <summary>
    /// The environment screen: the environment document from the CDN of the settings, decoded and applied
    /// </summary>
    public static string Cdn()
    {
        var response = CDNService.SharedInstance.RequestAzureConfiguration((string)Phone.Settings["cdnUrl"]).GetAwaiter().GetResult();
        if (response == null)
        {
            return "cdn: no environment";
        }

        var info = JsonConvert.DeserializeObject<AzureEnvironmentInfo>(response.EncodedContent.Base64Decode().Utf8Decode());
        if (!CDNService.SharedInstance.SetAzureEnvironment(info.Content.Environments[0]))
        {
            return "cdn: environment not applied";
        }

        var cloudConfig = Repository.Get<ICloudConfigDataDAO>().CloudConfigData;
        return $"cdn: region {cloudConfig.AzureRegistrationUrl} prebonding logs {Repository.Get<Shared.LogUploadService.Data.ILogUploadDAO>().PrebondingLogUrl} " +
               $"strings {Repository.Get<ICloudDAO>().CloudData.Content.ContentUrls.Strings} app versions {cloudConfig.AppVersionFileURL}";
    }

    /// <summary>
    /// The setup screens: the patient (enrolled at the clinic with the phone's date of birth) is validated and
    /// activated, and the phone keeps what an activated phone holds; the server issues the identity certificate
    /// for the days given, if given
    /// </summary>
    public static string Setup(string serial, int? certificateValidityDays = null)
    {
        if (certificateValidityDays.HasValue)
        {
            Phone.Server.CertificateValidityDays = certificateValidityDays.Value;
        }

        if (Phone.Server.FindPatient(serial) == null)
        {
            var userRecordId = long.Parse(new string(serial.Where(char.IsDigit).DefaultIfEmpty('1').ToArray()), CultureInfo.InvariantCulture) % 1_000_000_000;
            Phone.Server.AddPatient(serial, DateOfBirth, userRecordId, "azure-" + serial);
        }

        var cloudConfigDao = Repository.Get<ICloudConfigDataDAO>();
        if (cloudConfigDao.CloudConfigData.AzureRegistrationUrl == null)
        {
            Console.WriteLine(Cdn());
        }

        var merlinDotNet = Repository.Get<IMerlinDotNet>();
        var profile = merlinDotNet.RequestGlobalConfigurationAsync(serial, Repository.Get<IPhoneDAO>().CurrentPhoneData,
            cloudConfigDao.CloudConfigData.AzureRegistrationUrl, cloudConfigDao.CloudConfigData.AzureDataUrlBearerToken, SharedConstants.DeviceType).GetAwaiter().GetResult();
        if (!profile.IsSuccessful())
        {
            return $"setup: global configuration failed: {profile.ResponseStatus} {profile.ResponseCode} {profile.DotNetCustomError?.Code}";
        }

        var cloudDao = Repository.Get<ICloudDAO>();
        cloudDao.CloudData.AppConfig = profile.ResponseObject.AppConfig;
        cloudDao.CloudData.AzureConfig = profile.ResponseObject.AzureConfig;
        cloudDao.Save();

        var security = ServiceUtil.Get<ISecurity>();
        var azureId = profile.ResponseObject.AppConfig.AzureId;
        var validation = merlinDotNet.ValidatePatientAsync<RequestActivationCodeResponse>(serial, DateOfBirth,
            security.KeyPairPkcs10(SharedConstants.AliasPatientAppIdentityRecord, azureId),
            ServiceUtil.Get<IConfiguration>().GetPlatformId(), CancellationToken.None).GetAwaiter().GetResult();
        if (!validation.IsSuccessful())
        {
            return $"setup: validation failed: {validation.ResponseStatus} {validation.ResponseCode} {validation.DotNetCustomError?.Code}";
        }

        var validated = validation.ResponseObject;
        var activation = merlinDotNet.RequestActivationCodeAsync<RequestActivationCodeResponse>("email",
            validated.UserRecordId.ToString(CultureInfo.InvariantCulture), CancellationToken.None).GetAwaiter().GetResult();
        if (!activation.IsSuccessful())
        {
            return $"setup: activation code failed: {activation.ResponseStatus} {activation.ResponseCode} {activation.DotNetCustomError?.Code}";
        }

        cloudConfigDao.CloudConfigData.PatientAppIdentityRecordIdentifier = validated.ValidationResponse.PatientAppIdentityRecordIdentifier;
        cloudConfigDao.CloudConfigData.BondCredentialIdentifier = validated.ValidationResponse.BondCredentialIdentifier;
        cloudConfigDao.Save();
        security.SaveCertificate(SharedConstants.AliasPatientAppIdentityRecord, validated.ValidationResponse.PatientAppIdentityRecord);
        security.SaveCertificate(SharedConstants.AliasMerlinDotNetAuthPublicKey, validated.ValidationResponse.MerlinAuthPublicKey);

        var shared = Repository.Get<ISharedDAO>();
        shared.UserRecordId = validated.UserRecordId;
        shared.SetupComplete = true;
        shared.IsPaired = true;
        shared.PairingTimestamp = DateTimeOffset.UtcNow;
        shared.Save();

        var pir = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();
        ServiceUtil.Get<Platform.Web.IWeb>().SetClientCertificate(pir);
        return $"setup: azure id {azureId}, user record {validated.UserRecordId}, PIR {pir?.Subject} valid until {pir?.NotAfter:yyyy-MM-dd}, " +
               $"activation code sent to {activation.ResponseObject.UserContacts?.Email}";
    }

    /// <summary>
    /// The language screen: the strings of a language downloaded and applied; the text of a key
    /// </summary>
    public static string Strings(string language, string key)
    {
        const string BaseName = "Strings";
        var url = $"{Repository.Get<ICloudDAO>().CloudData.Content?.ContentUrls?.Strings}/{BaseName}.{language}.resources";
        if (!ContentService.SharedInstance.DownloadStrings(url).GetAwaiter().GetResult())
        {
            return $"strings: {language} not downloaded";
        }

        var lookup = ServiceUtil.Get<IStringLookup>();
        lookup.OnResourceUpdate(BaseName, Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, SharedConstants.LocalizationFolderName), language);
        return key == null ? $"strings: {language} applied" : $"strings: {key} = {lookup[key]}";
    }

    /// <summary>
    /// A content screen: whether the environment's page (eula, privacy, faq or demo) that it is about to open is reachable
    /// </summary>
    public static string Page(string name)
    {
        if (name is not ("eula" or "privacy" or "faq" or "demo"))
        {
            return $"page: no such page {name} (eula, privacy, faq, demo)";
        }

        var urls = Repository.Get<ICloudDAO>().CloudData.Content?.ContentUrls;
        var url = name switch { "eula" => urls?.Eula, "privacy" => urls?.Privacy, "faq" => urls?.Faq, _ => urls?.Demo };
        return $"page: {name} {url} {(ContentService.SharedInstance.CheckContentUrl(url).GetAwaiter().GetResult() ? "reachable" : "not reachable")}";
    }

    /// <summary>
    /// The update check: whether the server lists a newer version of the app
    /// </summary>
    public static string Update() =>
        InAppUpdateService.SharedInstance.FetchAppVersionFromServer(Repository.Get<ICloudConfigDataDAO>().CloudConfigData.AppVersionFileURL).GetAwaiter().GetResult()
            ? "update: a newer version is available"
            : "update: no update";

    public static string Store() =>
        InAppUpdateService.SharedInstance.OpenApplicationStoreAsync().GetAwaiter().GetResult() ? "store: opened" : "store: not opened";

    /// <summary>
    /// The phone's push service gives the app a new token
    /// </summary>
    public static string Token(string token)
    {
        PushNotificationService.SharedInstance.OnTokenRefresh(token);
        var pushNotificationDao = Repository.Get<Shared.PushNotificationService.Data.IPushNotificationDAO>();
        for (var i = 0; i < 100 && !pushNotificationDao.PushNotificationData.PushNotificationTokenRegistered; i++)
        {
            Thread.Sleep(50);
        }

        return $"token: {token} registered {pushNotificationDao.PushNotificationData.PushNotificationTokenRegistered}";
    }
}
