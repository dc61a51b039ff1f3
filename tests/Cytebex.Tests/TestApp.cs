using Cytebex.Platform;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cytebex.Tests;

/// <summary>
/// Starts the app as the phone does, in a fresh app-data folder
/// </summary>
public static class TestApp
{
    public static MainApplication Start()
    {
        var home = Path.Combine(Path.GetTempPath(), "cytebex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("CYTEBEX_HOME", home);
        var app = new MainApplication();
        app.OnCreate();
        return app;
    }
}
