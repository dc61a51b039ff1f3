using System.IO.Compression;
using Cytebex.Core.Data;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.LogUploadService.Data;
using Newtonsoft.Json.Linq;

namespace Cytebex.Tests;

public class LogUploadTests
{
    [Fact]
    public async Task LogsGoOncePerBlankingPeriodUnlessImmediate()
    {
        TestApp.Start();
        Cloud.Setup("8100006");
        var logUpload = ServiceUtil.Get<ILogUploadService>();
        var before = Phone.Phone.Server.Logs.Count;

        Assert.True(await logUpload.UploadAsync(false));
        var kept = Phone.Phone.Server.Logs[^1];
        Assert.Equal("postbonding", kept.Kind);
        Assert.Equal("azure-8100006", (string)JObject.Parse(kept.UserDeviceInfo)["azureId"]);
        using (var zip = new ZipArchive(new MemoryStream(kept.Zip)))
        {
            Assert.Contains(zip.Entries, entry => new StreamReader(entry.Open()).ReadToEnd().Contains("[Info]: C1726%"));
        }

        Assert.InRange(Repository.Get<ILogUploadDAO>().LastSuccessfulLogUpload, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        Assert.False(await logUpload.UploadAsync(false));
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(Path.Combine(TestApp.Home, "pendingLogs")).Length > 0, 5000));
        Assert.True(await logUpload.UploadAsync(true));
        Assert.Equal(before + 2, Phone.Phone.Server.Logs.Count);
    }

    [Fact]
    public async Task LogsWrittenBeforeARestartAreUploadedAfterIt()
    {
        TestApp.Start();
        Cloud.Setup("8100007");
        Log.Info(LogEnum.A0007, "before the restart");
        var pendingLogs = Path.Combine(TestApp.Home, "pendingLogs");
        Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(pendingLogs).Any(file => File.ReadAllText(file).Contains("]: A0007%")), 5000));
        Phone.Phone.Start(TestApp.Home);

        Assert.True(await ServiceUtil.Get<ILogUploadService>().UploadAsync(true));
        using var zip = new ZipArchive(new MemoryStream(Phone.Phone.Server.Logs[^1].Zip));
        Assert.Contains(zip.Entries, entry => new StreamReader(entry.Open()).ReadToEnd().Contains("]: A0007%"));
    }
}
