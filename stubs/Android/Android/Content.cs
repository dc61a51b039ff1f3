// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res (Android): the application
// context, answering from this machine. The phone grants every permission the app asks for.
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string TelephonyService = "phone";
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        public const string AppOpsService = "appops";
        public const string LocationService = "location";
        public const string PowerService = "power";
        public const string UsageStatsService = "usagestats";
        public const string AccessibilityService = "accessibility";
        public const string KeyguardService = "keyguard";
        public const string WindowService = "window";
        public const string NetworkStatsService = "netstats";

        public string PackageName => Microsoft.Maui.ApplicationModel.AppInfo.PackageName;

        public Context ApplicationContext => this;

        public ApplicationInfo ApplicationInfo { get; } = new();

        public PackageManager PackageManager { get; } = new();

        public ContentResolver ContentResolver { get; } = new();

        public Resources Resources { get; } = new();

        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public Java.Lang.Object GetSystemService(string name) => name switch
        {
            TelephonyService => new Android.Telephony.TelephonyManager(),
            ConnectivityService => new Android.Net.ConnectivityManager(),
            WifiService => new Android.Net.Wifi.WifiManager(),
            AppOpsService => new Android.App.AppOpsManager(),
            LocationService => new Android.Locations.LocationManager(),
            PowerService => new Android.OS.PowerManager(),
            UsageStatsService => new Android.App.Usage.UsageStatsManager(),
            AccessibilityService => new Android.Views.Accessibility.AccessibilityManager(),
            KeyguardService => new Android.App.KeyguardManager(),
            WindowService => new Android.Views.WindowManager(),
            NetworkStatsService => new Android.App.Usage.NetworkStatsManager(),
            _ => null
        };
    }

    public class ContentResolver
    {
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class ApplicationInfo
    {
        /// <summary>The app's Linux user id; the process's own here</summary>
        public int Uid => (int)Environment.ProcessId;
    }

    public class PackageManager
    {
        public const string FeatureTelephony = "android.hardware.telephony";
        public const string FeatureWifi = "android.hardware.wifi";

        public bool HasSystemFeature(string name) => name switch
        {
            FeatureWifi => Android.Net.Wifi.WifiManager.WifiInterfaces.Any(),
            _ => false
        };

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags) => new();
    }
}

namespace Android.Content.Res
{
    public class Configuration
    {
        public float FontScale => 1f;
    }

    public class Resources
    {
        public Configuration Configuration { get; } = new();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
    }
}
