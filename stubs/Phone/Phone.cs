// Stand-in for the phone: what Android does before and when it starts the app.
using Cytebex.Platform;

namespace Cytebex.Phone;

public static class Phone
{
    /// <summary>
    /// Starts the app with its data in <paramref name="home"/>: as Android gives an app its own folder,
    /// the app's data folder (CYTEBEX_HOME) and its documents folder (MyDocuments, through HOME) are that folder.
    /// </summary>
    public static MainApplication Start(string home)
    {
        Environment.SetEnvironmentVariable("CYTEBEX_HOME", home);
        Environment.SetEnvironmentVariable("HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));

        var app = new MainApplication();
        app.OnCreate();
        return app;
    }
}
