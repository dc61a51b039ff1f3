namespace Cytebex.Platform.Configuration
{
    /// <summary>
    /// The phone's connectivity as the app knows it
    /// </summary>
    public enum ConnectivityStatus
    {
        /// <summary>No network</summary>
        None,
        /// <summary>A network, reachability not checked yet</summary>
        Connected,
        /// <summary>A network on which the connectivity-check address answers</summary>
        ConnectedReachable,
        /// <summary>A network on which the connectivity-check address does not answer</summary>
        ConnectedNotReachable,

        Offline = None,
        Disconnected = None,
        Wifi = Connected,
        Cellular = ConnectedReachable
    }
}
