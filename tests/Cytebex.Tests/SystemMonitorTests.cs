using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.SystemMonitor;

namespace Cytebex.Tests;

public class SystemMonitorTests
{
    [Fact]
    public void SystemCheckFindsTheNetworkThePhoneReports()
    {
        TestApp.Start();
        var findings = new LoggingTests.Lines(": P0271 CheckSystem");
        Log.Logging.AddListener(findings);
        try
        {
            Phone.Phone.SetNetwork(false);
            ServiceUtil.Get<ISystemMonitor>().CheckSystem();
            Phone.Phone.SetNetwork(true);
            ServiceUtil.Get<ISystemMonitor>().CheckSystem();
        }
        finally
        {
            Phone.Phone.SetNetwork(true);
            Log.Logging.RemoveListener(findings);
        }

        Assert.Equal(2, findings.Written.Count);
        Assert.Contains("NetworkAccess: None, ConnectionProfiles: ()", findings.Written[0]);
        Assert.Contains("NetworkAccess: Internet", findings.Written[1]);
    }
}
