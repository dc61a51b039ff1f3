// Stand-in for Android.Net and Android.Net.Wifi (Android): the networks are this machine's network
// interfaces that are up (a wireless one is WiFi, a modem one cellular); WiFi signal from /proc/net/wireless.
using System.Net.NetworkInformation;

namespace Android.Net
{
    public enum TransportType
    {
        Cellular = 0,
        Wifi = 1
    }

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
        Ethernet = 9
    }

    public enum RestrictBackgroundStatus
    {
        Disabled = 1,
        Enabled = 3
    }

    public class Network
    {
        internal Network(NetworkInterface networkInterface)
        {
            Interface = networkInterface;
        }

        internal NetworkInterface Interface { get; }
    }

    public class NetworkCapabilities
    {
        private readonly ConnectivityType type;

        internal NetworkCapabilities(ConnectivityType type)
        {
            this.type = type;
        }

        public bool HasTransport(TransportType transportType) => transportType switch
        {
            TransportType.Cellular => type == ConnectivityType.Mobile,
            TransportType.Wifi => type == ConnectivityType.Wifi,
            _ => type == ConnectivityType.Ethernet
        };
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public RestrictBackgroundStatus RestrictBackgroundStatus => RestrictBackgroundStatus.Disabled;

        public Network[] GetAllNetworks() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new Network(n)).ToArray();

        public NetworkCapabilities GetNetworkCapabilities(Network network) => new(TypeOf(network.Interface));

        internal static ConnectivityType TypeOf(NetworkInterface networkInterface) => networkInterface.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectivityType.Wifi,
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 or NetworkInterfaceType.Ppp => ConnectivityType.Mobile,
            _ => ConnectivityType.Ethernet
        };
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo
    {
        public int Rssi { get; internal init; }
    }

    public class WifiManager : Java.Lang.Object
    {
        internal static IEnumerable<NetworkInterface> WifiInterfaces => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

        public bool IsWifiEnabled => WifiInterfaces.Any(n => n.OperationalStatus == OperationalStatus.Up);

        /// <summary>
        /// The signal level (dBm) that the kernel reports for the first wireless interface
        /// </summary>
        public WifiInfo ConnectionInfo
        {
            get
            {
                const string Wireless = "/proc/net/wireless";
                var line = File.Exists(Wireless) ? File.ReadLines(Wireless).Skip(2).FirstOrDefault() : null;
                return line == null ? null : new WifiInfo { Rssi = (int)double.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[3].TrimEnd('.'), System.Globalization.CultureInfo.InvariantCulture) };
            }
        }

        /// <summary>
        /// Android's mapping of an RSSI between -100 and -55 dBm onto levels 0 to numLevels - 1
        /// </summary>
        public static int CalculateSignalLevel(int rssi, int numLevels)
        {
            const int MinRssi = -100;
            const int MaxRssi = -55;
            if (rssi <= MinRssi)
            {
                return 0;
            }

            return rssi >= MaxRssi ? numLevels - 1 : (rssi - MinRssi) * (numLevels - 1) / (MaxRssi - MinRssi);
        }
    }
}
