using Cytebex.Core.Repository;
using Cytebex.Platform;
using Cytebex.Platform.Configuration;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cytebex.Tests;

/// <summary>
/// Starts the app as the phone does, in an emptied app-data folder of this test run
/// </summary>
public static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "cytebex-tests", Environment.ProcessId.ToString());

    static TestApp()
    {
        // The app blocks thread-pool threads in its fire-and-forget work (reachability checks waiting out their
        // back-off, uploads); the restarts of one test run leave many, so the pool starts with enough threads
        // that the app's own background work (a late disconnect, say) runs when it is due
        ThreadPool.SetMinThreads(128, 128);
    }

    public static MainApplication Start()
    {
        Phone.Phone.EndApp();
        // A save or log line of the app that ended can still land while its folder is emptied: the delete is tried again
        for (var attempt = 1; Directory.Exists(Home); attempt++)
        {
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(50);
            }
        }

        return Phone.Phone.Start(Home);
    }

    /// <summary>
    /// Waits until the app's connectivity status is the one wanted, the app synchronizing it with the phone's
    /// network meanwhile (a reachability check still running when the network went off ends without a status)
    /// </summary>
    public static async Task<ConnectivityStatus> Connectivity(Func<ConnectivityStatus, bool> wanted)
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        for (var i = 0; i < 100 && !wanted(configuration.GetConnectivityStatus()); i++)
        {
            configuration.SynchronizeConnectivityStatus();
            await Task.Delay(50);
        }

        return configuration.GetConnectivityStatus();
    }
}
