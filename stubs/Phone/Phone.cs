// Stand-in for the phone: what Android does before and when it starts the app, the phone's network,
// and the servers the app reaches through it (started in-process on 127.0.0.1, the IoT hub and DPS in memory).
using System.Security.Cryptography.X509Certificates;
using Cytebex.Core.Logging;
using Cytebex.Platform;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.LogUploadService.LogListeners;
using Microsoft.Azure.Devices.Client.Simulation;
using Newtonsoft.Json.Linq;
using Stubs.Merlin;

namespace Cytebex.Phone;

public static class Phone
{
    /// <summary>The app's settings, as shipped with the app</summary>
    public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

    /// <summary>The Merlin.net, CDN and content server the app's settings point at: one that keeps nothing on disk,
    /// unless the phone gives it a folder (<see cref="KeepCloudIn"/>)</summary>
    public static MerlinServer Server { get; private set; } = new();

    /// <summary>The cloud keeps what it holds in <paramref name="folder"/>, and takes up what an earlier run kept there</summary>
    public static void KeepCloudIn(string folder)
    {
        Server.Stop();
        Server = new MerlinServer(folder);
    }

    /// <summary>
    /// Starts the app with its data in <paramref name="home"/>: as Android gives an app its own folder,
    /// the app's data folder (CYTEBEX_HOME) and its documents folder (MyDocuments, through HOME) are that folder.
    /// </summary>
    public static MainApplication Start(string home)
    {
        EndApp();
        Environment.SetEnvironmentVariable("CYTEBEX_HOME", home);
        Environment.SetEnvironmentVariable("HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        // The phone trusts the server's TLS certificate as a phone trusts the public CA of the real CDN: a root of the user's
        // store (under HOME), which .NET honours where the app's own pins do not apply (ContentService's plain HttpClient)
        using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(Server.TlsCertificate);
        }

        SetNetwork(true);
        IotHubSimulation.TrustedCa = Server.CaCertificate;
        IotHubSimulation.AssignedHubHostName = (string)Settings["iotHubHostName"];

        var app = new MainApplication();
        app.OnCreate();
        return app;
    }

    /// <summary>
    /// The phone ends: Android ends the app's process with it
    /// </summary>
    public static void Quit() => Environment.Exit(0);

    /// <summary>
    /// The phone loses or regains its network: the servers and the IoT hub are out of reach while it is off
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
        IotHubSimulation.NetworkAvailable = on;
    }

    /// <summary>
    /// Android starts the app in a new process and ends the old one with all that runs in it. A phone that started the app
    /// before in this process (the tests restart it) ends what that start left running: its log writer stops where it is,
    /// taking no more lines, its link to the IoT hub closes, and its web client forgets the identity certificate it showed.
    /// </summary>
    public static void EndApp()
    {
        foreach (var listener in Log.Logging.DefaultLogger.Listeners.OfType<RemoteLogListener>().ToList())
        {
            Log.Logging.RemoveListener(listener);
            var stopped = new ManualResetEventSlim();
            listener.Write(new LogEntry(LogLevel.Debug, null, "the app's process ends", null, new Stop(stopped)));
            stopped.Wait(TimeSpan.FromSeconds(10));
        }

        if (IoTService.SharedInstance.ConnectionStatus != ConnectionStatus.Disconnected)
        {
            IoTService.SharedInstance.DisconnectAsync().GetAwaiter().GetResult();
        }

        Platform.Web.Web.SharedInstance.ClearClientCertificates();
    }

    /// <summary>The argument of the log writer's last line: the writer's thread stops for good where it reads it</summary>
    private sealed class Stop(ManualResetEventSlim stopped)
    {
        public override string ToString()
        {
            stopped.Set();
            Thread.Sleep(Timeout.Infinite);
            return null;
        }
    }
}
