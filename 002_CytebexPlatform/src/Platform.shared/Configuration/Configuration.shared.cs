/*
 * Shared half of the partial Configuration class. It provides a lazily created singleton that
 * reports app, version and device details from MAUI Essentials and tracks connectivity status. The
 * cached status starts from MAUI's NetworkAccess and changes on MAUI connectivity events. When
 * Internet access is reported, a background ping refines the status to ConnectedReachable or
 * ConnectedNotReachable, and every real change is published as a ConnectivityStatusChangedEvent
 * through IEvent. While a ping runs, the instance also subscribes to that event, so statuses
 * published elsewhere update its cache. A flag guarded by a lock on the instance allows only one
 * ping at a time.
 */
using Cytebex.Core.Event;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Core.Extensions;

namespace Cytebex.Platform.Configuration
{
    public class ConnectivityStatusChangedEventArgs : EventArgs
    {
        public ConnectivityStatusChangedEventArgs(ConnectivityStatus connectivityStatus, IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> connectionProfiles)
        {
            ConnectivityStatus = connectivityStatus;
            ConnectionProfiles = connectionProfiles;
        }
        public ConnectivityStatus ConnectivityStatus { get; }
        public IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> ConnectionProfiles { get; }
        public NetworkAccess NetworkAccess { get; }
    }

    /// <summary>
    /// Implemented by Configuration across both partial files, with device-specific members such as
    /// IsCytebexPhone supplied by the platform part.
    /// </summary>
    public interface IConfiguration
    {
        bool IsCytebexPhone { get; }
        bool IsEmulator { get; }
        bool IsCellularCapable { get; }
        bool IsCellularEnabled { get; }
        bool IsWifiCapable { get; }
        bool IsWifiEnabled { get; }
        bool IsPhoneCallCapable { get; }
        bool IsWifiActive { get; }
        bool IsCellularActive { get; }
        bool IsLocationServicesEnabled { get; }
        bool IsBackgroundAppRefreshEnabled { get; }
        bool IsRestrictBackgroundDataEnabled { get; }
        bool IsDebug { get; }
        bool IsNotificationsEnabled { get; }
        bool IsInBackground { get; }
        string MobileDeviceModelShared { get; }
        string MobileDeviceModel { get; }
        string MobileDeviceOSVersion { get; }
        string MobileDeviceOSName { get; }
        string MobileDeviceManufacturer { get; }
        string MobileDeviceIdiom { get; }
        DisplayInfo MobileDeviceScreenMetrics { get; }
        string ApplicationName { get; }
        Version ApplicationVersion { get; }
        string ApplicationVersionString { get; }
        string ApplicationPackageName { get; }
        string ApplicationBuild { get; }
        bool VersionTrackingIsFirstLaunchEver { get; }
        bool VersionTrackingIsFirstLaunchForCurrentVersion { get; }
        bool VersionTrackingIsFirstLaunchForCurrentBuild { get; }
        string VersionTrackingCurrentVersion { get; }
        string VersionTrackingCurrentBuild { get; }
        string VersionTrackingPreviousVersion { get; }
        string VersionTrackingPreviousBuild { get; }
        string VersionTrackingFirstInstalledVersion { get; }
        string VersionTrackingFirstInstalledBuild { get; }
        string VersionTrackingVersionHistory { get; }
        string VersionTrackingBuildHistory { get; }
        string PlatformLocale { get; }
        string AppLocale { get; set; }
        bool AllowDisplaySleep { get; set; }

        bool IsMainThread { get; }

        void PreventScreenLocking();

        void AllowScreenLocking();

        void PreventCloudBackup(string dirPath, bool preventBackup);

        public bool Is24HourFormat();

        public AutoTimeSettingType AutoTimeSetting();

        void UpdateApplicationState(bool isInBackground);

        bool IsWifiOffAndMobileDataDisabled();

        bool IsiOS { get; }
        bool IsAndroid { get; }
        string UniqueDeviceIdentifier { get; }

        /// <summary>
        /// When recheckReachability is set, a background ping starts only if the cached status is
        /// one of the connected values. The value returned is the cached one from before that ping
        /// completes.
        /// </summary>
        ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false);

        void RunOnMainThread(Action action);

        IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> ConnectionProfiles { get; }

        string BuildVersionString { get; }

        string ApplicationJurisdiction { get; }

        long GetPlatformId();

        void SynchronizeConnectivityStatus();

        static string iOSPlatformLocale { get; }
    }
    public partial class Configuration : IConfiguration
    {
        /// <summary>
        /// Starts as the platform default locale read once at construction, and later assignments
        /// are simply stored.
        /// </summary>
        public string AppLocale { get; set; } = DefaultAppLocale;

        /// <summary>
        /// Wraps Receive. It is subscribed to IEvent only for the duration of a reachability check.
        /// </summary>
        private IRecipient<Platform.Web.ConnectivityStatusChangedEvent> connectivityStatusChangedEventRecipient;

        /// <summary>
        /// ExecutionAndPublication guarantees that the constructor runs once even under concurrent
        /// first access, so the MAUI connectivity handler is attached only once.
        /// </summary>
        private static Lazy<IConfiguration> instance = new Lazy<IConfiguration>(() => new Configuration(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        public static IConfiguration SharedInstance => instance.Value;

        /// <summary>
        /// Written by UpdateApplicationState from any thread. It is volatile so that reads on other
        /// threads see the latest value.
        /// </summary>
        private volatile bool _isInBackground;

        /// <summary>
        /// Derived from MAUI's NetworkAccess when the instance is created, so it starts as either
        /// Connected or None and never as one of the reachability states.
        /// </summary>
        private volatile ConnectivityStatus _lastKnownConnectivityStatus = InitialConnectivityStatus(Microsoft.Maui.Networking.Connectivity.NetworkAccess);

        public const string DefaultConnectivityCheckURI = "https://cdn-storage.example/web/en-US/demo/index.html";
        public const int DefaultConnectivityCheckTimeout = 20;
        /// <summary>
        /// Guarded by lock(this). It is true from the moment a ping task is scheduled until its
        /// cleanup finishes.
        /// </summary>
        private bool _internetCheckInProgress;
        /// <summary>
        /// Created inside the ping task and cleared in its finally block, so it is null whenever no
        /// check is running. A switch to a non-Internet state cancels it through this field.
        /// </summary>
        private volatile System.Threading.CancellationTokenSource cancelationTokenSource;

        /// <summary>
        /// -1 means GetPlatformId has not computed the value yet.
        /// </summary>
        private long platformId = -1;        
        

        public Configuration()
        {
            // The handler stays attached for the lifetime of the instance.
            Microsoft.Maui.Networking.Connectivity.ConnectivityChanged += OnMAUIEssentialsConnectivityChangedEvent;
            connectivityStatusChangedEventRecipient = new EventRecipient<Platform.Web.ConnectivityStatusChangedEvent>(Receive);
        }

        public string ApplicationName => AppInfo.Name;

        public Version ApplicationVersion => AppInfo.Version;

        public string ApplicationVersionString => AppInfo.VersionString;

        public string ApplicationPackageName => AppInfo.PackageName;

        public string ApplicationBuild => AppInfo.BuildString;

        public bool VersionTrackingIsFirstLaunchEver => VersionTracking.IsFirstLaunchEver;

        public bool VersionTrackingIsFirstLaunchForCurrentVersion => VersionTracking.IsFirstLaunchForCurrentVersion;

        public bool VersionTrackingIsFirstLaunchForCurrentBuild => VersionTracking.IsFirstLaunchForCurrentBuild;

        public string VersionTrackingCurrentVersion => VersionTracking.CurrentVersion;

        public string VersionTrackingCurrentBuild => VersionTracking.CurrentBuild;

        public string VersionTrackingPreviousVersion => VersionTracking.PreviousVersion;

        public string VersionTrackingPreviousBuild => VersionTracking.PreviousBuild;

        public string VersionTrackingFirstInstalledVersion => VersionTracking.FirstInstalledVersion;

        public string VersionTrackingFirstInstalledBuild => VersionTracking.FirstInstalledBuild;

        /// <summary>
        /// Joins the history entries with commas, so an empty history gives an empty string.
        /// </summary>
        public string VersionTrackingVersionHistory => String.Join(",", VersionTracking.VersionHistory);

        public string VersionTrackingBuildHistory => String.Join(",", VersionTracking.BuildHistory);

        /// <summary>
        /// Both this property and IsCellularActive can be true at once, because MAUI can report
        /// several active profiles.
        /// </summary>
        public bool IsWifiActive => Microsoft.Maui.Networking.Connectivity.ConnectionProfiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.WiFi);

        public bool IsCellularActive => Microsoft.Maui.Networking.Connectivity.ConnectionProfiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.Cellular);

        public string MobileDeviceOSName => DeviceInfo.Platform.ToString();

        public string MobileDeviceOSVersion => DeviceInfo.VersionString;

        public string MobileDeviceManufacturer => DeviceInfo.Manufacturer;

        public string MobileDeviceModelShared => DeviceInfo.Model;

        public string MobileDeviceIdiom => DeviceInfo.Idiom.ToString();

        public IEnumerable<Microsoft.Maui.Networking.ConnectionProfile> ConnectionProfiles => Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;

        public bool IsDebug
        {
            // Always false.
            get { return false; }
        }

        public void PreventScreenLocking()
        {
            // KeepScreenOn is set on the UI thread. A caller on another thread may return before
            // the change is applied.
            MainThread.BeginInvokeOnMainThread(() => DeviceDisplay.KeepScreenOn = true);

        }

        public void AllowScreenLocking()
        {
            MainThread.BeginInvokeOnMainThread(() => DeviceDisplay.KeepScreenOn = false);
        }

        public void UpdateApplicationState(bool isInBackground)
        {
            // Only stores the flag; no event is raised.
            _isInBackground = isInBackground;
        }

        public bool IsiOS
        {
            get { return DeviceInfo.Platform == DevicePlatform.iOS; }
        }

        public bool IsAndroid
        {
            get { return DeviceInfo.Platform == DevicePlatform.Android; }
        }

        /// <summary>
        /// Only Internet maps to Connected. Unknown, None, Local and ConstrainedInternet all map to
        /// None.
        /// </summary>
        private static ConnectivityStatus InitialConnectivityStatus(NetworkAccess networkAccess)
        {
            switch (networkAccess)
            {
                case NetworkAccess.Internet:
                    return ConnectivityStatus.Connected;
                default:
                    return ConnectivityStatus.None;
            }
        }

        public ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false)
        {
            if (recheckReachability)
            {
                // When the cached status is None, nothing is checked and None is returned without
                // any network activity.
                if (_lastKnownConnectivityStatus == ConnectivityStatus.Connected || _lastKnownConnectivityStatus == ConnectivityStatus.ConnectedReachable || _lastKnownConnectivityStatus == ConnectivityStatus.ConnectedNotReachable)
                {
                    CheckInternetReachable();
                }
            }
            return _lastKnownConnectivityStatus;
        }

        /// <summary>
        /// Replays the MAUI handler only when MAUI's current access and the cached status disagree
        /// about being connected at all. Example: cached None while MAUI says Internet starts a
        /// ping. Cached ConnectedReachable while MAUI says Internet does nothing. Cached Connected
        /// while MAUI says Local publishes None.
        /// </summary>
        public void SynchronizeConnectivityStatus()
        {
            var networkAccess = Microsoft.Maui.Networking.Connectivity.NetworkAccess;
            var connectionProfiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
            var networkConnectivityStatus = InitialConnectivityStatus(networkAccess);
            if (networkConnectivityStatus == ConnectivityStatus.None && _lastKnownConnectivityStatus != ConnectivityStatus.None)
            {
                OnMAUIEssentialsConnectivityChangedEvent(this, new ConnectivityChangedEventArgs(networkAccess, connectionProfiles));
            }

            if (networkConnectivityStatus == ConnectivityStatus.Connected && _lastKnownConnectivityStatus == ConnectivityStatus.None)
            {
                OnMAUIEssentialsConnectivityChangedEvent(this, new ConnectivityChangedEventArgs(networkAccess, connectionProfiles));
            }
        }

        private void OnMAUIEssentialsConnectivityChangedEvent(object sender, ConnectivityChangedEventArgs args)
        {
            if (args == null) { return; }
            Log.Info(LogEnum.P0258, args.NetworkAccess);
            ConnectivityStatus connectivityStatus;
            // For Internet access, a new ping is started and Connected is published as an interim
            // status. If a ping is already running, the handler returns and lets that ping's
            // result stand.
            if (args.NetworkAccess == NetworkAccess.Internet)
            {
                // CheckInternetReachable returns whether a check was already in progress, so the
                // negation means this call started a new one.
                if (!CheckInternetReachable())
                {
                    connectivityStatus = ConnectivityStatus.Connected;
                }
                else
                {
                    return;
                }
            }
            else
            {
                connectivityStatus = ConnectivityStatus.None;
                // Cancelling makes a running ping skip its update, so a late ping result cannot
                // overwrite the None published here.
                cancelationTokenSource?.Cancel();
            }
            OnConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(connectivityStatus, args.ConnectionProfiles));
        }

        private void OnConnectivityStatusChangedEvent(ConnectivityStatusChangedEventArgs args)
        {
            if (args == null) { return; }
            // Statuses equal to the cached one are dropped, so only real changes are published.
            if (_lastKnownConnectivityStatus != args.ConnectivityStatus)
            {
                _lastKnownConnectivityStatus = args.ConnectivityStatus;
                ServiceUtil.Get<IEvent>().Publish(new Platform.Web.ConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(_lastKnownConnectivityStatus, args.ConnectionProfiles)));
            }
        }

        private void Receive(Platform.Web.ConnectivityStatusChangedEvent @event)
        {
            // Because the cached status is set before publishing, an echo of this class's own
            // event compares equal and is ignored.
            OnConnectivityStatusChangedEvent(@event.Value);
        }

        private bool CheckInternetReachable()
        {
            var wasInProgress = false;
            // Test-and-set under the lock. If the flag was clear, this call claims it and starts a
            // check. If it was already set, nothing new is started and true is returned.
            lock (this)
            {
                wasInProgress = _internetCheckInProgress;
                if (!_internetCheckInProgress)
                {
                    _internetCheckInProgress = true;
                }
                else
                {
                    Log.Info(LogEnum.P0281);
                }
            }
            if (!wasInProgress)
            {
                // The check runs through TaskUtil.FireAndForget, so this method returns before the
                // ping completes.
                TaskUtil.FireAndForget(() =>
                {
                    cancelationTokenSource = new System.Threading.CancellationTokenSource();
                    try
                    {
                        Log.Info(LogEnum.P0256);
                        // Subscribing before the ping means status events published elsewhere
                        // during the request also update the cache.
                        ServiceUtil.Get<IEvent>().Subscribe(connectivityStatusChangedEventRecipient);
                        // Waits synchronously for the ping inside the background task, using the
                        // token that the connectivity handler can cancel.
                        var response = ServiceUtil.Get<Platform.Web.IWeb>().PingAsync(HttpMethod.Get, cancelationTokenSource.Token).GetAwaiter().GetResult();
                        if (!cancelationTokenSource.IsCancellationRequested)
                        {
                            ConnectivityStatus newConnectivityStatus = ConnectivityStatus.None;
                            if (response != null)
                            {
                                // A null response leaves the status at None. A success code gives
                                // ConnectedReachable, and any other code, for example 503, gives
                                // ConnectedNotReachable.
                                newConnectivityStatus = response.IsSuccessStatusCode ? ConnectivityStatus.ConnectedReachable : ConnectivityStatus.ConnectedNotReachable;
                            }
                            Log.Info(LogEnum.P0257, newConnectivityStatus);
                            if (newConnectivityStatus != _lastKnownConnectivityStatus)
                            {
                                // Updates the cache directly instead of going through
                                // OnConnectivityStatusChangedEvent, but follows the same
                                // publish-on-change rule.
                                _lastKnownConnectivityStatus = newConnectivityStatus;
                                ServiceUtil.Get<IEvent>().Publish(new Platform.Web.ConnectivityStatusChangedEvent(new ConnectivityStatusChangedEventArgs(_lastKnownConnectivityStatus, ConnectionProfiles)));
                            }
                        }
                    }
                    finally
                    {
                        // Cleanup disposes and clears the token and unsubscribes. The in-progress
                        // flag is cleared last, so a new check can begin only after the rest of
                        // the cleanup is done.
                        cancelationTokenSource.Dispose();
                        cancelationTokenSource = null;
                        ServiceUtil.Get<IEvent>().Unsubscribe(connectivityStatusChangedEventRecipient);
                        lock (this)
                        {
                            _internetCheckInProgress = false;
                        }
                    }
                }, TaskDescriptor: nameof(CheckInternetReachable));
            }
            return wasInProgress;
        }

        /// <summary>
        /// Wi-Fi counts as on only when it is both supported and enabled, and the same rule applies
        /// to cellular data. On a device without cellular capability only Wi-Fi decides the result.
        /// Example: Wi-Fi off with cellular data on gives false.
        /// </summary>
        public bool IsWifiOffAndMobileDataDisabled()
        {
            bool wifiDisabled = true;
            bool cellularDataDisabled = true;

            if (IsWifiCapable && IsWifiEnabled)
            {
                wifiDisabled = false;
            }

            if (IsCellularCapable && IsCellularEnabled)
            {
                cellularDataDisabled = false;
            }

            if (!IsCellularCapable)
            {
                return wifiDisabled;
            }

            return wifiDisabled && cellularDataDisabled;
        }

        public string ApplicationJurisdiction
        {
            get
            {
                var jurisdiction = "USA";
                string[] parsedApplicationPackageName;
                if (IsiOS)
                {
                    // iOS package names are split on '.' and other platforms on '_'. The last
                    // segment is treated as the app id.
                    parsedApplicationPackageName = ApplicationPackageName.Split(".");
                }
                else
                {
                    parsedApplicationPackageName = ApplicationPackageName.Split("_");
                }

                if (parsedApplicationPackageName != null && parsedApplicationPackageName.Length > 0)
                {
                    var appId = parsedApplicationPackageName[parsedApplicationPackageName.Length - 1];
                    // A last segment of exactly three characters is returned upper-cased, for
                    // example "a.b_can" on Android gives "CAN". Any other length falls back to
                    // "USA", for example "a.b.app", which has no '_' and so is a single
                    // nine-character segment.
                    if (appId.Length == 3)
                    {
                        Log.Info(LogEnum.C0952, "App Id", appId);
                        return appId.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    Log.Info(LogEnum.C0952, "default value", jurisdiction);
                    return jurisdiction;
                }
                Log.Error(LogEnum.C0951, ApplicationPackageName);
                return null;
            }
        }

        public string BuildVersionString => AppInfo.BuildString;

        public long GetPlatformId()
        {
            // Computed once by dividing AvailableStorageSize by 1024 twice with integer division,
            // for example 5,000,000 becomes 4882 and then 4. Later calls return the stored value,
            // even if it is 0.
            if (platformId == -1)
            {
                var systemMonitor = ServiceUtil.Get<Platform.SystemMonitor.ISystemMonitor>();
                platformId = systemMonitor.AvailableStorageSize / 1024 / 1024;
            }
            return platformId;
        }

        /// <summary>
        /// A plain stored flag with no behavior attached to it here.
        /// </summary>
        public bool AllowDisplaySleep { get; set; }

    }
}
