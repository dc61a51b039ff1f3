// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res (Android): the application
// context, answering from this machine, and its broadcasts to the receivers the app registers.
// The phone grants every permission the app asks for.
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

        private readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new();

        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.RemoveAll(registered => registered.Receiver == receiver);
                receivers.Add((receiver, filter));
            }

            return null;
        }

        /// <summary>
        /// Delivers the intent to the receivers registered for its action
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> matching;
            lock (receivers)
            {
                matching = receivers.Where(registered => registered.Filter.Action == intent.Action).Select(registered => registered.Receiver).ToList();
            }

            matching.ForEach(receiver => receiver.OnReceive(this, intent));
        }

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

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        internal string Action { get; }
    }

    public class Intent
    {
        private readonly Dictionary<string, int> extras = new();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public int GetIntExtra(string name, int defaultValue) => extras.GetValueOrDefault(name, defaultValue);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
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
