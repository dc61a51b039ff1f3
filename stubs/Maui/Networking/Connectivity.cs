// Stand-in for Microsoft.Maui.Networking.Connectivity (MAUI Essentials): the phone has Internet access
// while one of this machine's network interfaces is up (the app's servers are on this machine, so
// loopback counts), unless the phone turned its network off.
using System.Net.NetworkInformation;

namespace Microsoft.Maui.Networking;

public enum NetworkAccess
{
    None = 1,
    Internet = 4
}

public enum ConnectionProfile
{
    Cellular = 2,
    Ethernet = 3,
    WiFi = 4
}

public class ConnectivityChangedEventArgs : EventArgs
{
    public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
    {
        NetworkAccess = access;
        ConnectionProfiles = connectionProfiles;
    }

    public NetworkAccess NetworkAccess { get; }

    public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
}

public static class Connectivity
{
    private static bool networkOn = true;

    public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    public static NetworkAccess NetworkAccess => networkOn && UpInterfaces.Any() ? NetworkAccess.Internet : NetworkAccess.None;

    public static IEnumerable<ConnectionProfile> ConnectionProfiles => networkOn
        ? UpInterfaces.Select(n => n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 or NetworkInterfaceType.Ppp => ConnectionProfile.Cellular,
            _ => ConnectionProfile.Ethernet
        }).Distinct().ToList()
        : new List<ConnectionProfile>();

    /// <summary>
    /// The phone loses or regains its network; the change is announced as the platform does
    /// </summary>
    public static void SetNetwork(bool on)
    {
        networkOn = on;
        ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }

    private static IEnumerable<NetworkInterface> UpInterfaces =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown);
}
