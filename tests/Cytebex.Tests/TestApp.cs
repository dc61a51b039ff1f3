using Cytebex.Platform;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cytebex.Tests;

/// <summary>
/// Starts the app as the phone does, in an emptied app-data folder of this test run
/// </summary>
public static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "cytebex-tests", Environment.ProcessId.ToString());

    public static MainApplication Start()
    {
        Phone.Phone.EndApp();
        if (Directory.Exists(Home))
        {
            Directory.Delete(Home, true);
        }

        return Phone.Phone.Start(Home);
    }
}
