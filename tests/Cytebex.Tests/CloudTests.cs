using System.Diagnostics;
using System.Net;
using Cytebex.Core.Logging;
using Cytebex.Core.Data;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Platform.Security;
using Cytebex.Platform.Web;
using Cytebex.Shared;
using Cytebex.Shared.ContentService;
using Cytebex.Shared.Data;
using Cytebex.Shared.MerlinDotNetService;
using Cytebex.Shared.PushNotificationService;
using Stubs.Merlin;

namespace Cytebex.Tests;

public class CloudTests
{
    private static WebResponse<Shared.MerlinDotNetService.Data.PhoneProfileResponse> GlobalConfiguration(string serial)
    {
        var cloudConfig = Repository.Get<ICloudConfigDataDAO>().CloudConfigData;
        return Repository.Get<IMerlinDotNet>().RequestGlobalConfigurationAsync(serial, Repository.Get<IPhoneDAO>().CurrentPhoneData,
            cloudConfig.AzureRegistrationUrl, cloudConfig.AzureDataUrlBearerToken, SharedConstants.DeviceType).GetAwaiter().GetResult();
    }

    [Fact]
    public void GlobalConfigurationAnswersForTheEnrolledPatient()
    {
        TestApp.Start();
        Phone.Phone.Server.AddPatient("7000001", Cloud.DateOfBirth, 7000001, "azure-7000001");
        Cloud.Cdn();

        var enrolled = GlobalConfiguration("7000001");

        Assert.True(enrolled.IsSuccessful());
        Assert.Equal("azure-7000001", enrolled.ResponseObject.AppConfig.AzureId);
        Assert.StartsWith(Phone.Phone.Server.BaseUrl, enrolled.ResponseObject.AppConfig.ServerEnvironmentData.Url);
    }

    [Fact]
    public void EnvironmentRegionFollowsThePhoneLocaleElseTheDefault()
    {
        TestApp.Start();
        var configuration = ServiceUtil.Get<IConfiguration>();
        var locale = configuration.AppLocale;
        try
        {
            configuration.AppLocale = "de_AT";
            Cloud.Cdn();
            Assert.Equal(Phone.Phone.Server.BaseUrl + "/eu/azuredata", Repository.Get<ICloudConfigDataDAO>().CloudConfigData.AzureRegistrationUrl);

            configuration.AppLocale = "ja_JP";
            Cloud.Cdn();
            Assert.Equal(Phone.Phone.Server.BaseUrl + "/us/azuredata", Repository.Get<ICloudConfigDataDAO>().CloudConfigData.AzureRegistrationUrl);
        }
        finally
        {
            configuration.AppLocale = locale;
        }
    }

    [Fact]
    public void StringsAreDownloadedAndAppliedAndAMissingFileIsRefused()
    {
        TestApp.Start();
        Cloud.Cdn();

        Assert.Equal("strings: label.x = Hallo", Cloud.Strings("de-DE", "label.x"));
        Assert.Equal("strings: xx-XX not downloaded", Cloud.Strings("xx-XX", "label.x"));
        var localization = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, SharedConstants.LocalizationFolderName);
        Assert.Empty(Directory.GetFiles(localization, "*.tmp"));
    }

    [Fact]
    public void ContentPageIsReachableOnlyWhenServedAndOnline()
    {
        TestApp.Start();
        Cloud.Cdn();
        var urls = Repository.Get<ICloudDAO>().CloudData.Content.ContentUrls;
        var content = ContentService.SharedInstance;

        Assert.True(content.CheckContentUrl(urls.Eula).GetAwaiter().GetResult());
        Assert.False(content.CheckContentUrl(urls.Eula + "-missing").GetAwaiter().GetResult());
        Phone.Phone.SetNetwork(false);
        try
        {
            Assert.False(content.CheckContentUrl(urls.Faq).GetAwaiter().GetResult());
        }
        finally
        {
            Phone.Phone.SetNetwork(true);
        }
    }

    [Fact]
    public void ContentPageCheckDoesNotHoldItsCallerWhileItAsks()
    {
        TestApp.Start();
        Cloud.Cdn();

        var check = ContentService.SharedInstance.CheckContentUrl(Repository.Get<ICloudDAO>().CloudData.Content.ContentUrls.Eula);
        Assert.False(check.IsCompleted);
        Assert.True(check.GetAwaiter().GetResult());
    }

    [Fact]
    public void UpdateIsOfferedOnlyForAHigherVersion()
    {
        TestApp.Start();
        Cloud.Cdn();
        try
        {
            Phone.Phone.Server.AppVersions = new[] { new AppVersion("Android", Microsoft.Maui.ApplicationModel.AppInfo.PackageName, "1.0.1", "1.0") };
            Assert.Equal("update: a newer version is available", Cloud.Update());

            Phone.Phone.Server.AppVersions = new[] { new AppVersion("Android", Microsoft.Maui.ApplicationModel.AppInfo.PackageName, "1.0.0", "1.0") };
            Assert.Equal("update: no update", Cloud.Update());
        }
        finally
        {
            Phone.Phone.Server.AppVersions = null;
        }
    }

    [Fact]
    public void PushTokenIsRegisteredOnlyWithAValidIdentityRecord()
    {
        TestApp.Start();
        Cloud.Setup("7000002");
        var security = ServiceUtil.Get<ISecurity>();
        var record = security.RetrieveCertificate(SharedConstants.AliasPatientAppIdentityRecord);

        security.SaveCertificate(SharedConstants.AliasPatientAppIdentityRecord, "not-a-record");
        Assert.Equal("token: first registered False", Cloud.Token("first"));

        security.SaveCertificate(SharedConstants.AliasPatientAppIdentityRecord, record);
        Assert.Equal("token: second registered True", Cloud.Token("second"));
        Assert.Equal("second", Phone.Phone.Server.FindPatient("7000002").PushNotificationToken);
    }

    /// <summary>The phone's push service gives the app a new token when the app writes the line of the given id</summary>
    private sealed class TokenRefreshOn(string id, string token) : TraceListener
    {
        public override void Write(string message) => WriteLine(message);

        public override void WriteLine(string message)
        {
            if (message.Contains(id))
            {
                PushNotificationService.SharedInstance.OnTokenRefresh(token);
            }
        }
    }

    [Fact]
    public void PushTokenRefreshedWhileTheOldOneRegistersIsRegisteredAfter()
    {
        TestApp.Start();
        Cloud.Setup("7000004");
        var refresh = new TokenRefreshOn(": C1792", "second");
        Log.Logging.AddListener(refresh);
        try
        {
            PushNotificationService.SharedInstance.OnTokenRefresh("first");
            for (var i = 0; i < 100 && Phone.Phone.Server.FindPatient("7000004").PushNotificationToken != "second"; i++)
            {
                Thread.Sleep(50);
                PushNotificationService.SharedInstance.RegisterPushNotificationToken();
            }
        }
        finally
        {
            Log.Logging.RemoveListener(refresh);
        }

        Assert.Equal("second", Phone.Phone.Server.FindPatient("7000004").PushNotificationToken);
    }

    [Fact]
    public void FailedCallCarriesTheServersErrorCode()
    {
        TestApp.Start();
        Cloud.Setup("7000003");
        var merlin = Repository.Get<IMerlinDotNet>();
        try
        {
            Phone.Phone.Server.FindPatient("7000003").Enrolled = false;
            var content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"azureId\":\"azure-7000003\"}"));
            var withdrawn = merlin.RefreshPushNotificationTokenAsync(content).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.InternalServerError, withdrawn.ResponseCode);
            Assert.Equal("App304", withdrawn.DotNetCustomError.Code);
        }
        finally
        {
            Phone.Phone.Server.FindPatient("7000003").Enrolled = true;
        }
    }
}
