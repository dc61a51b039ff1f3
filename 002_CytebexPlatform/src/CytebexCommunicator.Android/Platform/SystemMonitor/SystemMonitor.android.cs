/*
 * Collects Android device state for diagnostics and exposes it through BaseMonitor overrides.
 * CheckSystem logs the package name, runs the base check, then logs power, app standby, the WiFi
 * sleep policy, the IMEI on devices configured as Cytebex phones, and finally the accessibility
 * settings. Each property queries its system service when it is read, and most of them log what
 * they find before returning it. Network consumption sums per-app traffic statistics for mobile
 * and WiFi over rolling one-week and one-day windows. A single shared instance is created lazily.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Android;
using Android.App;
using Android.App.Usage;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Telephony;
using Android.Views.Accessibility;
using Microsoft.Maui.Networking;
using System;
using System.Linq;

namespace Cytebex.Platform.SystemMonitor
{
    public class SystemMonitor : BaseMonitor
    {
        /// <summary>
        /// PublicationOnly lets several threads each run the constructor at the same time, but only
        /// the first result is stored and returned, so the constructor must tolerate running more
        /// than once.
        /// </summary>
        private static readonly Lazy<ISystemMonitor> instance = new Lazy<ISystemMonitor>(() => new SystemMonitor(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The new modifier hides BaseMonitor's SharedInstance, so callers that go through the
        /// BaseMonitor type get the base member, not this singleton.
        /// </summary>
        public static new ISystemMonitor SharedInstance
        {
            get { return instance.Value; }
        }
        public override System.IO.DriveInfo SystemDriveInfo
        {
            get
            {
                // Uses the drive whose volume label is "/data" if one is listed, otherwise builds
                // a DriveInfo directly from the Android data directory path.
                return System.IO.DriveInfo.GetDrives().FirstOrDefault(i => i.VolumeLabel == "/data") ?? new System.IO.DriveInfo(Android.OS.Environment.DataDirectory.AbsolutePath);
            }
        }
        /// <summary>
        /// Only the WiFi sleep policy and IMEI reads are wrapped in try blocks, so an exception
        /// from the power or usage stats services ends the check before the accessibility settings
        /// are logged.
        /// </summary>
        public override void CheckSystem()
        {
            Log.Info(LogEnum.P0183, Application.Context.PackageName);
            base.CheckSystem();

            PowerManager powerManager = (PowerManager)Application.Context.GetSystemService(Context.PowerService);
            Log.Info(LogEnum.P0169, powerManager.IsInteractive);
            Log.Info(LogEnum.P0170, powerManager.IsPowerSaveMode);

            UsageStatsManager usageStatsManager = (UsageStatsManager)Application.Context.GetSystemService(Context.UsageStatsService);
            Log.Info(LogEnum.P0171, usageStatsManager.IsAppInactive(Application.Context.PackageName));

#pragma warning disable CA1416
            // AppStandbyBucket exists only from API 28 (Pie), so older devices skip this log
            // entry.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
            {
                Log.Info(LogEnum.P0172, usageStatsManager.AppStandbyBucket);
            }
#pragma warning restore CA1416

            try
            {
                // Returns 0 when the global setting is absent; any other failure is caught and
                // logged so the rest of the check still runs.
                var wifiSleepPolicy = Settings.Global.GetInt(Application.Context.ContentResolver, "wifi_sleep_policy", 0);
                Log.Info(LogEnum.P0173, wifiSleepPolicy);
            }
            catch (Exception ex)
            {
                Log.Exception("WiFi Sleep Policy error", ex);
            }
            
            // The IMEI is logged only when the configuration marks the device as a Cytebex phone.
            if (ServiceUtil.Get<IConfiguration>().IsCytebexPhone)
            {
                string Imei = string.Empty;
                try
                {
                    TelephonyManager telephonyManager = (TelephonyManager)Application.Context.GetSystemService(Context.TelephonyService);

                    // Without the READ_PHONE_STATE permission, or if the read throws, Imei stays
                    // empty and an empty value is still logged.
                    if (Application.Context.CheckSelfPermission(Manifest.Permission.ReadPhoneState) == Permission.Granted)
                    {
#pragma warning disable CA1422
                        // Reads the IMEI of SIM slot 0 only.
                        Imei = telephonyManager.GetImei(0);
#pragma warning restore CA1422
                    }
                    else
                    {
                        Imei = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception("Exception occrued", ex);
                }
                Log.Info(LogEnum.P0200, Imei);
            }

            // Log accessibility settings
            CheckAccessibilitySettings();
        }
        /// <summary>
        /// Each Settings.Secure read has its own try block, so a failure in one setting does not
        /// stop the later ones from being logged.
        /// </summary>
        public void CheckAccessibilitySettings()
        {
            var accessibilityManager = (AccessibilityManager)Application.Context.GetSystemService(Context.AccessibilityService);
            bool accessibilityEnabled = accessibilityManager.IsEnabled;
            bool touchExplorationEnabled = accessibilityManager.IsTouchExplorationEnabled;

            // Get display inversion status
            try
            {
                int invertColors = Settings.Secure.GetInt(Application.Context.ContentResolver, "accessibility_display_inversion_enabled", 0);
                Log.Info(LogEnum.A0071, invertColors);
            }
            catch (Exception ex)
            {
                Log.Exception("Exception retrieving displayInversionEnabled", ex);
            }

            // Get enabled accessibility services
            try
            {
                string enabledServices = Settings.Secure.GetString(Application.Context.ContentResolver, "enabled_accessibility_services");
                // A missing setting comes back as null and is logged as an empty string.
                Log.Info(LogEnum.A0073, enabledServices != null ? enabledServices : "");
            }
            catch (Exception ex)
            {
                Log.Exception("Exception retrieving enabledAccessibilityServices", ex);
            }

            // Get magnification status
            string magnificationKey = "accessibility_display_magnification_enabled";
            try
            {
                int magnificationEnabled = Settings.Secure.GetInt(Application.Context.ContentResolver, magnificationKey, 0);
                Log.Info(LogEnum.A0075, magnificationEnabled);
            }
            catch (Exception ex)
            {
                Log.Exception("Exception retrieving magnification", ex);
            }

            // Get font scale
            float fontScale = Application.Context.Resources.Configuration.FontScale;
            Log.Info(LogEnum.A0077, fontScale);

            // Get accessibility zoom level
#pragma warning disable CA1416
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.N)
#pragma warning restore CA1416
            {
#pragma warning disable CA1416
                // The float cast forces floating-point division. With a current density of 480 dpi
                // and a stable density of 420, the ratio is about 1.14, whereas integer division
                // would truncate it to 1. DensityDeviceStable needs API 24, hence the version
                // check.
                float zoomLevel = (float)Application.Context.Resources.DisplayMetrics.DensityDpi / Android.Util.DisplayMetrics.DensityDeviceStable;
#pragma warning restore CA1416
                Log.Info(LogEnum.A0078, zoomLevel);
            }
        }
        public override bool IsIgnoringBatteryOptimizations
        {
            get
            {
                // The check runs against the package name each time the property is read, and the
                // result is logged on every read.
                bool isIgnoring = ((PowerManager)Application.Context.GetSystemService(Context.PowerService)).IsIgnoringBatteryOptimizations(Application.Context.ApplicationContext.PackageName);
                Log.Info(LogEnum.P0157, isIgnoring);
                return isIgnoring;
            }
        }
        public override bool IsPasscodeEnabled
        {
            get
            {
                KeyguardManager keyguardManager = (KeyguardManager)Application.Context.GetSystemService(Context.KeyguardService);
                // All four keyguard flags are logged, but only IsDeviceSecure, meaning a PIN,
                // pattern or password is set, becomes the result.
                Log.Info(LogEnum.P0175, keyguardManager.IsDeviceSecure, keyguardManager.IsDeviceLocked, keyguardManager.IsKeyguardSecure, keyguardManager.IsKeyguardLocked);
                return keyguardManager.IsDeviceSecure;
            }
        }
        public override bool IsScreenOff
        {
            get
            {
                // GetSystemService returns a Java object, so JavaCast is needed to reach it
                // through the IWindowManager interface.
                global::Android.Views.IWindowManager windowManager = Application.Context.GetSystemService(Context.WindowService).JavaCast<global::Android.Views.IWindowManager>();
#pragma warning disable CA1416
                Log.Info(LogEnum.P0176, windowManager.DefaultDisplay.State);
#pragma warning restore CA1416
#pragma warning disable CA1416
                // Only DisplayState.Off counts as off; doze and other states return false.
                return windowManager.DefaultDisplay.State == global::Android.Views.DisplayState.Off;
#pragma warning restore CA1416
            }
        }
        /// <summary>
        /// Fields that are not reached because of an exception keep their default values, and the
        /// partially filled object is still returned.
        /// </summary>
        protected override StorageInfo GetStorageInformation()
        {
            StorageInfo storageInfo = new StorageInfo();

            try
            {
                storageInfo.TotalSpace = Android.OS.Environment.DataDirectory.TotalSpace;
                storageInfo.FreeSpace = Android.OS.Environment.DataDirectory.FreeSpace;
                storageInfo.AvailableSpace = Android.OS.Environment.DataDirectory.UsableSpace;
                // The values are in bytes and are logged in MiB; for example, 68,719,476,736 bytes
                // becomes 65,536.
                Log.Verify(LogEnum.P0166, storageInfo.TotalSpace / 1024 / 1024, storageInfo.FreeSpace / 1024 / 1024, storageInfo.AvailableSpace / 1024 / 1024);
            }
            catch (Exception ex)
            {
                Log.Exception("GetStorageInformation access error", ex);
            }

            return storageInfo;
        }
        public override double GetWiFiSignalStrength
        {
            get
            {
                // Remains -1 when WiFi is not an active connection profile or no connection info
                // is available.
                int level = -1; // Default level if not supported

                var networkManager = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
                var wifiManager = (WifiManager)Application.Context.GetSystemService(Context.WifiService);
                if (Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                {
                    WifiInfo wifiInfo = wifiManager.ConnectionInfo;
                    if (wifiInfo != null)
                    {
                        int rssi = wifiInfo.Rssi; // Received Signal Strength Indicator (RSSI)
                        int maxLevel = 5; // Maximum level for WiFi signal strength
                        // CalculateSignalLevel with 5 levels returns 0 to 4; adding 1 shifts the
                        // reported range to 1 to 5, so it stays distinct from the -1 returned when
                        // there is no WiFi.
                        level = WifiManager.CalculateSignalLevel(rssi, maxLevel) + 1;
                        Log.Info(LogEnum.P0184, rssi, maxLevel, level);
                    }
                }

                return level;
            }
        }
        public override bool AreNotificationsEnabled
        {
            // Always reports true, without querying the system.
            get { return true; }
        }

        public override NetworkUsage NetworkDataConsumption
        {
            get
            {
                ApplicationInfo appInfo = Application.Context.PackageManager.GetApplicationInfo(Application.Context.PackageName, (PackageInfoFlags)0x20000);
                NetworkStatsManager networkStatsManager = Application.Context.GetSystemService(Context.NetworkStatsService) as NetworkStatsManager;
                string subscriberId = ""; // This requires special permissions and might not be accessible

                long startOfWeek;
                long startOfDay;
                long endTime;
                // These are rolling windows measured back from the current time (the last 7 days
                // and the last 24 hours), not calendar boundaries. DateTimeOffset.Now is read
                // separately for each value.
                startOfWeek = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(7)).ToUnixTimeMilliseconds();
                startOfDay = DateTimeOffset.Now.Subtract(TimeSpan.FromDays(1)).ToUnixTimeMilliseconds();
                endTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

                // The argument order (mobile week, mobile day, WiFi week, WiFi day) must match the
                // order of the NetworkUsage constructor parameters.
                return new NetworkUsage(
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, startOfWeek, endTime, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Mobile, subscriberId, startOfDay, endTime, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, startOfWeek, endTime, appInfo.Uid),
                    GetNetworkDataConsumption(networkStatsManager, ConnectivityType.Wifi, subscriberId, startOfDay, endTime, appInfo.Uid)
                );
            }
        }
        /// <summary>
        /// Adds received and transmitted bytes across every bucket that the per-uid query returns,
        /// then reports the total in decimal kilobytes. No buckets gives 0.
        /// </summary>
        private long GetNetworkDataConsumption(NetworkStatsManager networkStatsManager, ConnectivityType connectivityType, string subscriberId, long startTime, long endTime, int uid)
        {
            long totalBytes = 0;

            // One Bucket object is reused for every iteration and is disposed when the loop ends.
            using (var bucket = new NetworkStats.Bucket())
            {
                NetworkStats networkStats = networkStatsManager.QueryDetailsForUid(connectivityType, subscriberId, startTime, endTime, uid);

                while (networkStats.HasNextBucket)
                {
                    // A bucket that GetNextBucket fails to fill is skipped rather than counted.
                    if (networkStats.GetNextBucket(bucket))
                    {
                        totalBytes += bucket.RxBytes; // Bytes received
                        totalBytes += bucket.TxBytes; // Bytes transmitted
                    }
                }
            }

            // Convert total bytes to kilobytes
            return totalBytes / 1000;
        }
    }
}
