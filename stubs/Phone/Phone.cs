// Stand-in for the phone: what Android does before and when it starts the app, the phone's network,
// and the servers the app reaches through it (started in-process on 127.0.0.1).
using Cytebex.Platform;
using Newtonsoft.Json.Linq;
using Stubs.Merlin;

namespace Cytebex.Phone;

public static class Phone
{
    /// <summary>The app's settings, as shipped with the app</summary>
    public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

    /// <summary>The Merlin.net, CDN and content server the app's settings point at</summary>
    public static readonly MerlinServer Server = new();

    /// <summary>
    /// Starts the app with its data in <paramref name="home"/>: as Android gives an app its own folder,
    /// the app's data folder (CYTEBEX_HOME) and its documents folder (MyDocuments, through HOME) are that folder.
    /// </summary>
    public static MainApplication Start(string home)
    {
        Environment.SetEnvironmentVariable("CYTEBEX_HOME", home);
        Environment.SetEnvironmentVariable("HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        SetNetwork(true);

        var app = new MainApplication();
        app.OnCreate();
        return app;
    }

    /// <summary>
    /// The phone loses or regains its network: the servers are out of reach while it is off
    /// </summary>
    public static void SetNetwork(bool on)
    {
        if (on && Server.Port == 0)
        {
            Server.Start(new Uri((string)Settings["cdnUrl"]).Port);
        }
        else if (!on && Server.Port != 0)
        {
            Server.Stop();
        }

        Microsoft.Maui.Networking.Connectivity.SetNetwork(on);
    }
}
