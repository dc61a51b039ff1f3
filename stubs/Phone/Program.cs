// Stand-in for the phone: creates the app as Android does (MainApplication.OnCreate), shows the app's log
// on the console as the phone's log would, and takes one command a line, from the arguments or from standard input.
using System.Diagnostics;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.SystemMonitor;

Log.Logging.AddListener(new ConsoleTraceListener());
var home = Environment.GetEnvironmentVariable("CYTEBEX_HOME") ??
           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cytebex");
Phone.KeepCloudIn(home);
Phone.Start(home);
Bluetooth.PlaceImplants();
Bluetooth.Show(line => Console.WriteLine(line));
Records.Show(line => Console.WriteLine(line));

foreach (var line in args.Length > 0 ? args : ReadLines())
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    switch (words[0])
    {
        case "quit":
            Phone.Quit();
            return;
        case "network":
            Phone.SetNetwork(words.ElementAtOrDefault(1) != "off");
            break;
        case "status":
            var configuration = ServiceUtil.Get<IConfiguration>();
            Console.WriteLine($"connectivity: {configuration.GetConnectivityStatus(true)}");
            Console.WriteLine($"app: {configuration.ApplicationName} {configuration.ApplicationVersionString} ({configuration.ApplicationBuild}) {configuration.ApplicationPackageName}");
            Console.WriteLine($"device: {configuration.MobileDeviceManufacturer} {configuration.MobileDeviceModel} {configuration.MobileDeviceOSName} {configuration.MobileDeviceOSVersion}");
            Console.WriteLine($"versions: {configuration.VersionTrackingVersionHistory} first launch ever: {configuration.VersionTrackingIsFirstLaunchEver}");
            break;
        case "monitor":
            var monitor = ServiceUtil.Get<ISystemMonitor>();
            monitor.CheckSystem();
            Console.WriteLine($"battery: {monitor.RemainingChargePercent}% {monitor.BatteryState} on {monitor.PowerSource}");
            break;
        case "setup":
            Console.WriteLine(Cloud.Setup(words[1], words.Length > 2 ? int.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) : null));
            break;
        case "cdn":
            Console.WriteLine(Cloud.Cdn());
            break;
        case "strings":
            Console.WriteLine(Cloud.Strings(words[1], words.ElementAtOrDefault(2)));
            break;
        case "page":
            Console.WriteLine(Cloud.Page(words[1]));
            break;
        case "update":
            if (words.Length > 1)
            {
                Phone.Server.AppVersions = new[] { new Stubs.Merlin.AppVersion("Android", Microsoft.Maui.ApplicationModel.AppInfo.PackageName, words[1], "1.0") };
            }

            Console.WriteLine(Cloud.Update());
            break;
        case "store":
            Console.WriteLine(Cloud.Store());
            break;
        case "token":
            Console.WriteLine(Cloud.Token(words[1]));
            var patient = Cloud.Patient;
            Console.WriteLine($"server: push token of {patient?.SerialNumber}: {patient?.PushNotificationToken}");
            break;
        case "bluetooth":
            Bluetooth.Turn(words.ElementAtOrDefault(1) != "off");
            break;
        case "scan":
            Bluetooth.Scan(words[1], words.ElementAtOrDefault(2));
            break;
        case "connect":
            Bluetooth.Connect();
            break;
        case "disconnect":
            Bluetooth.Disconnect();
            break;
        case "forget":
            Console.WriteLine(Bluetooth.Forget());
            break;
        case "verbose":
            var verbose = words.ElementAtOrDefault(1) != "off";
            Log.Logging.SetAppLoggingVerbose(verbose);
            ServiceUtil.Get<Cytebex.Platform.IMD.IDevice>().SetProxyLoggingVerbose(verbose);
            break;
        case "drop":
            Console.WriteLine(AbtBleCommProxy.Simulation.DropLink() ? "implant drops the link" : "no link to drop");
            break;
        case "interrogate":
            Console.WriteLine(Interrogation.Interrogate(words.ElementAtOrDefault(1) ?? Path.Combine(AppContext.BaseDirectory, "scripts.json")));
            break;
        case "commit":
            Console.WriteLine(Interrogation.Commit());
            break;
        case "record":
            var rawDeviceData = Interrogation.Workflow.GetRawDeviceData(false);
            Console.WriteLine(rawDeviceData);
            Console.WriteLine(Records.Enqueue(rawDeviceData));
            break;
        case "upload":
            Console.WriteLine(Records.Upload());
            break;
        case "records":
            Console.WriteLine(Records.Count());
            break;
        case "refresh":
            Console.WriteLine(Records.Refresh(words.ElementAtOrDefault(1)));
            break;
        case "abort":
            Interrogation.Workflow.Abort();
            break;
        case "wait":
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
            break;
        case "iot":
            Console.WriteLine(words.ElementAtOrDefault(1) == "disconnect" ? Iot.Disconnect() : Iot.Connect());
            break;
        case "event":
            Console.WriteLine(Iot.Event(words[1]));
            break;
        case "send":
            Console.WriteLine(Iot.Send());
            break;
        case "hub":
            Console.WriteLine(Iot.Hub());
            break;
        case "c2d":
            Console.WriteLine(Iot.CloudToDevice(words[1..]));
            break;
        case "twin":
            Console.WriteLine(Iot.Twin(string.Join(' ', words[1..])));
            break;
        case "logs":
            Console.WriteLine(Iot.Logs());
            break;
        default:
            Console.WriteLine($"unknown command: {words[0]}");
            break;
    }
}

Phone.Quit();

static IEnumerable<string> ReadLines()
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        yield return line;
    }
}
