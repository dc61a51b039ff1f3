using System.Text;
using Cytebex.Core.Data;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Shared.Data.Storage;
using Cytebex.Shared.SessionRecordService;
using Cytebex.Shared.SessionRecordService.Data;

namespace Cytebex.Tests;

public class SessionRecordTests
{
    private static ISessionRecordService Service => SessionRecordService.SharedInstance;

    /// <summary>
    /// Sets the patient up, interrogates their implant and queues the session record; its record id
    /// </summary>
    private static string Queued(string serial, out string rawDeviceData)
    {
        var phone = new PhoneSession(serial);
        Cloud.Setup(serial);
        phone.Ready();
        Interrogation.Interrogate(Path.Combine(AppContext.BaseDirectory, "scripts.json"));
        rawDeviceData = Interrogation.Workflow.GetRawDeviceData(false);
        return Records.Enqueue(rawDeviceData).Split(' ')[1];
    }

    private static bool Upload() => Service.RetryPendingSessionRecordUploadsAsync().GetAwaiter().GetResult();

    [Fact]
    public void QueuedRecordIsUploadedAndTheServerOpensIt()
    {
        var recordId = Queued("5400001", out var rawDeviceData);
        Assert.Equal(1, Service.GetQueueDepthCount());

        Assert.True(Upload());

        Assert.Equal(0, Service.GetQueueDepthCount());
        var kept = Phone.Phone.Server.SessionRecords.Single(record => record.RecordId == recordId);
        Assert.Equal(rawDeviceData, Encoding.UTF8.GetString(kept.Content));
        Assert.Equal("azure-5400001", kept.AzureId);
    }

    [Fact]
    public async Task RecordQueuedOfflineGoesWhenTheNetworkIsBack()
    {
        var recordId = Queued("5400002", out _);
        Phone.Phone.SetNetwork(false);
        try
        {
            Assert.False(Upload());
            Assert.Equal(1, Service.GetQueueDepthCount());
        }
        finally
        {
            Phone.Phone.SetNetwork(true);
        }

        await TestApp.Connectivity(status => status != ConnectivityStatus.None);

        Assert.True(Upload());
        Assert.Contains(Phone.Phone.Server.SessionRecords, record => record.RecordId == recordId);
    }

    [Fact]
    public void RecordQueuedBeforeTheAppConfigurationIsLoadedStaysQueued()
    {
        TestApp.Start();
        var dao = Repository.Get<ISessionRecordDAO>();
        dao.Insert(new SessionRecordEntry { RecordId = "5400004", FileName = "5400004.json", Timestamp = DateTimeOffset.UtcNow, ReadyToSend = true });
        dao.Save();

        Assert.False(Upload());
        Assert.Equal(1, Service.GetQueueDepthCount());
    }

    [Fact]
    public void RecordWhoseFileIsGoneLeavesTheQueueForGood()
    {
        Queued("5400003", out _);
        var folder = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, FileSystem.SessionRecordsFolderName);
        Directory.GetFiles(folder).ToList().ForEach(System.IO.File.Delete);

        Assert.False(Upload());

        FileStorage.SharedInstance.Load();
        Assert.Empty(new SessionRecordDAO().GetAllSessionRecordEntries());
    }
}
