using System.Collections.Concurrent;
using Cytebex.Core.Data;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.IMD;
using Cytebex.Shared.CertificateRefreshService;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.Utilities;

namespace Cytebex.Tests;

public class CertificateRefreshTests
{
    private static ICertificateRefreshService Service => CertificateRefreshService.SharedInstance;

    private static ICertificateRefreshData Data => Repository.Get<ICertificateRefreshDAO>().CertificateRefreshData;

    private static CertificateRefreshResult RefreshPir() => Service.RefreshPatientAppIdentityRecordAsync().GetAwaiter().GetResult();

    private static CertificateRefreshResult RefreshKey() => Service.RefreshPatientAppRelationshipKeyAsync().GetAwaiter().GetResult();

    /// <summary>
    /// The attempt before is older than the blanking period, as after a while
    /// </summary>
    private static void AfterTheBlankingPeriod()
    {
        Data.LastPirRefreshAttempt = DateTimeOffset.UtcNow.AddHours(-1);
        Data.LastRelationshipRefreshAttempt = DateTimeOffset.UtcNow.AddHours(-1);
    }

    [Fact]
    public void IdentityRecordIsRenewedInsideItsRefreshWindowOnlyAndReprovisioned()
    {
        TestApp.Start();
        Cloud.Setup("5500001", 365);
        Iot.Connect();
        var issued = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate().Thumbprint;

        Assert.False(RefreshPir().IsSuccessful);

        Cloud.Setup("5500001", 30);
        var inWindow = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate().Thumbprint;
        AfterTheBlankingPeriod();
        Assert.True(RefreshPir().IsSuccessful);

        var renewed = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate().Thumbprint;
        Assert.NotEqual(issued, renewed);
        Assert.NotEqual(inWindow, renewed);
        Assert.Equal(ConnectionStatus.Connected, ServiceUtil.Get<IIoTService>().ConnectionStatus);
        Assert.False(RefreshPir().IsSuccessful);
        Assert.Equal(renewed, CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate().Thumbprint);
    }

    [Fact]
    public void RefreshEndpointIsFetchedAndKeptWhenNoAzureConfigIsStored()
    {
        TestApp.Start();
        Cloud.Setup("5500004", 30);
        ServiceUtil.Get<IDevice>().SerialNumber = "5500004";
        var cloudData = Repository.Get<ICloudDAO>().CloudData;
        cloudData.AzureConfig = null;
        cloudData.AppConfig.ServerEnvironmentData.CertificateRefresh = null;

        Assert.True(RefreshPir().IsSuccessful);
        Assert.Equal("/certificateRefresh", cloudData.AppConfig.ServerEnvironmentData.CertificateRefresh);
    }

    [Fact]
    public void BondCredentialIsRefreshedForAnOldBondOnly()
    {
        TestApp.Start();
        Cloud.Setup("5500002");
        var device = ServiceUtil.Get<IDevice>();
        device.ImplantableDeviceType = ImplantableDeviceType.ICM2;
        device.RelationshipKey = Convert.ToBase64String(new byte[32]);
        device.RelationshipTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.False(RefreshKey().IsSuccessful);

        device.RelationshipTimestamp = DateTimeOffset.UtcNow.AddYears(-2).AddDays(30).ToUnixTimeSeconds();
        Assert.True(RefreshKey().IsSuccessful);
        Assert.Equal(32, Convert.FromBase64String(Data.RelationshipRefreshCredential).Length);
    }

    [Fact]
    public void RefreshErrorIsRecoverableOrUnrecoverableAndAnExpiredCredentialLosesTheBond()
    {
        var phone = new PhoneSession("5500003");
        Cloud.Setup("5500003", 30);
        phone.Ready();
        var events = new BlockingCollection<string>();
        Records.Show(events.Add);
        var patient = Phone.Phone.Server.FindPatient("5500003");
        try
        {
            Phone.Phone.Server.AddPatient("5500003", Cloud.DateOfBirth, patient.UserRecordId, "azure-reenrolled");
            var recoverable = RefreshPir();
            Assert.True(recoverable.IsRecoverable);
            Assert.Equal("certificate refresh status changed", events.Take());

            Phone.Phone.Server.AddPatient("5500003", Cloud.DateOfBirth, patient.UserRecordId, patient.AzureId).Enrolled = false;
            AfterTheBlankingPeriod();
            var unrecoverable = RefreshPir();
            Assert.False(unrecoverable.IsRecoverable);
            Assert.Equal("App304", unrecoverable.CustomErrorCode);
            Assert.Equal("certificate refresh status changed", events.Take());

            Data.PirCredentialExpired = true;
            AfterTheBlankingPeriod();
            RefreshPir();
            Assert.Equal("certificate refresh: bond lost (2002)", events.Take());
            Assert.Equal("disconnected (BondLost)", phone.Next("disconnected"));
        }
        finally
        {
            Phone.Phone.Server.AddPatient("5500003", Cloud.DateOfBirth, patient.UserRecordId, patient.AzureId);
        }
    }
}
