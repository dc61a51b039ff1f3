using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.File;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.IoTService.Data;
using Cytebex.Shared.IoTService.Messages;
using Cytebex.Shared.Utilities;
using Microsoft.Azure.Devices.Client.Simulation;
using Newtonsoft.Json.Linq;

namespace Cytebex.Tests;

public class IoTTests
{
    private static IIoTService IoT => ServiceUtil.Get<IIoTService>();

    private static List<JObject> HubMessages(string azureId) =>
        IotHubSimulation.Events.Where(e => e.DeviceId == azureId).Select(e => JObject.Parse(e.Body.Utf8Decode())).ToList();

    [Fact]
    public async Task ProvisionedPhoneConnectsToTheAssignedHub()
    {
        TestApp.Start();
        Cloud.Setup("8100001");
        var pir = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();
        var cloudConfig = Repository.Get<ICloudConfigDataDAO>().CloudConfigData;

        Assert.True(await IoT.ProvisionDeviceAsync(cloudConfig.GlobalEndpoint, pir, cloudConfig.ScopeId, "US", 1));
        Assert.Equal((string)Phone.Phone.Settings["iotHubHostName"], Repository.Get<IIoTDAO>().Url);
        Assert.Equal(ConnectionStatus.Connected, await IoT.ConnectAsync("azure-8100001", pir));
        await IoT.DisconnectAsync();
        Assert.Equal(ConnectionStatus.Disconnected, IoT.ConnectionStatus);
    }

    [Fact]
    public async Task EventQueuedBeforeTheAzureIdIsKnownIsSentWithItAfterwards()
    {
        TestApp.Start();
        Assert.True(await IoT.EnqueueAsync(new WorkflowStatus(), 8100002));
        Assert.Equal(0, IoT.PendingMessageCount);

        Cloud.Setup("8100002");
        Assert.StartsWith("iot: Connected", Iot.Connect());
        Assert.True(await IoT.SendPendingMessagesAsync());

        var message = Assert.Single(HubMessages("azure-8100002"));
        Assert.Equal("workflowStatus", (string)message["content"]["type"]);
        Assert.Equal("azure-8100002", (string)JObject.Parse(((string)message["encodedContent"]).Base64Decode().Utf8Decode())["azureId"]);
        Assert.Contains("azure-8100002 workflowStatus signature checks", Iot.Hub());
    }

    [Fact]
    public async Task EventKeptOfflineSurvivesARestartAndIsSentOnline()
    {
        TestApp.Start();
        Cloud.Setup("8100003");
        Assert.StartsWith("iot: Connected", Iot.Connect());
        Phone.Phone.SetNetwork(false);
        Assert.True(await IoT.EnqueueAsync(new SystemMonitorData(), 8100003));
        Assert.False(await IoT.SendPendingMessagesAsync());

        Phone.Phone.Start(TestApp.Home);
        Assert.Equal(1, IoT.PendingMessageCount);
        Assert.True(await IoT.SendPendingMessagesAsync());
        Assert.Equal(0, IoT.PendingMessageCount);
        Assert.Equal("systemMonitorData", (string)Assert.Single(HubMessages("azure-8100003"))["content"]["type"]);
    }

    [Fact]
    public async Task DesiredPropertiesChangeOnlyTheCloudDataTheyName()
    {
        TestApp.Start();
        Cloud.Setup("8100004");
        Assert.StartsWith("iot: Connected", Iot.Connect());

        Assert.True(await IotHubSimulation.UpdateDesiredPropertiesAsync("azure-8100004",
            "{\"azureConfig\":{\"logsConfig\":{\"logUploadBlankingPeriod\":7}},\"content\":{\"contentUrls\":{\"strings\":null}," +
            "\"unsupportedLocaleRemapping\":{\"fr-CA\":\"fr\",\"de-AT\":null}}}"));
        Phone.Phone.Start(TestApp.Home);

        var cloudData = Repository.Get<ICloudDAO>().CloudData;
        Assert.Equal(7, cloudData.AzureConfig.LogsConfig.LogUploadBlankingPeriod);
        Assert.Equal(20, cloudData.AzureConfig.LogsConfig.MaxLogStorageInMB);
        Assert.EndsWith("/content/strings", cloudData.Content.ContentUrls.Strings);
        Assert.Equal("azure-8100004", cloudData.AppConfig.AzureId);
        Assert.Equal("fr", cloudData.Content.UnsupportedLocaleRemapping["fr-CA"]);
    }

    [Fact]
    public async Task QueuedFileThatIsNotBase64IsDroppedAndTheOthersAreSent()
    {
        TestApp.Start();
        Cloud.Setup("8100008");
        Assert.StartsWith("iot: Connected", Iot.Connect());
        Assert.True(await IoT.EnqueueAsync(new WorkflowStatus(), 8100008));
        File.WriteAllText(Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, FileSystem.AppLifeEventsFolderName, "0"), "not base64!");

        Assert.True(await IoT.SendPendingMessagesAsync());
        Assert.Equal(0, IoT.PendingMessageCount);
        Assert.Equal("workflowStatus", (string)Assert.Single(HubMessages("azure-8100008"))["content"]["type"]);
    }

    [Fact]
    public void CloudToDeviceMessageWithoutTypeOrWithBadJsonIsRejected()
    {
        TestApp.Start();
        Cloud.Setup("8100005");
        Assert.StartsWith("iot: Connected", Iot.Connect());

        Assert.Equal("c2d: Rejected", Iot.CloudToDevice(new[] { "{\"a\":1}" }));
        Assert.Equal("c2d: Rejected", Iot.CloudToDevice(new[] { "alert", "{\"a\":" }));
        Assert.Equal("c2d: Completed", Iot.CloudToDevice(new[] { "alert", "{\"a\":1}" }));
    }
}
