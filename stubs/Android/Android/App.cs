// Stand-in for Android.App and Android.App.Usage (Android): the application and the system managers,
// answering from this machine (no lock screen, app in the foreground, no per-app network accounting).
using System.Net.NetworkInformation;

namespace Android.App
{
    public class Application
    {
        public static Android.Content.Context Context { get; } = new();
    }

    public enum Importance
    {
        Foreground = 100
    }

    public class ActivityManager
    {
        public class RunningAppProcessInfo
        {
            public Importance Importance { get; set; }
        }

        public static void GetMyMemoryState(RunningAppProcessInfo outState) => outState.Importance = Importance.Foreground;
    }

    public enum AppOpsManagerMode
    {
        Allowed = 0
    }

    public class AppOpsManager : Java.Lang.Object
    {
    }

    public class KeyguardManager : Java.Lang.Object
    {
        public bool IsDeviceSecure => false;

        public bool IsDeviceLocked => false;

        public bool IsKeyguardSecure => false;

        public bool IsKeyguardLocked => false;
    }
}

namespace Android.App.Usage
{
    public class UsageStatsManager : Java.Lang.Object
    {
        public bool IsAppInactive(string packageName) => false;

        /// <summary>STANDBY_BUCKET_ACTIVE: the app is in use</summary>
        public int AppStandbyBucket => 10;
    }

    public class NetworkStatsManager : Java.Lang.Object
    {
        /// <summary>
        /// One bucket with the bytes of the machine's interfaces of that type since they came up
        /// </summary>
        public NetworkStats QueryDetailsForUid(Android.Net.ConnectivityType networkType, string subscriberId, long startTime, long endTime, int uid)
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => Android.Net.ConnectivityManager.TypeOf(n) == networkType).Select(n => n.GetIPStatistics()).ToList();
            return new NetworkStats(interfaces.Sum(s => s.BytesReceived), interfaces.Sum(s => s.BytesSent));
        }
    }

    public class NetworkStats
    {
        private readonly long rxBytes;
        private readonly long txBytes;

        internal NetworkStats(long rxBytes, long txBytes)
        {
            this.rxBytes = rxBytes;
            this.txBytes = txBytes;
            HasNextBucket = true;
        }

        public bool HasNextBucket { get; private set; }

        public bool GetNextBucket(Bucket bucket)
        {
            if (!HasNextBucket)
            {
                return false;
            }

            bucket.RxBytes = rxBytes;
            bucket.TxBytes = txBytes;
            HasNextBucket = false;
            return true;
        }

        public class Bucket : IDisposable
        {
            public long RxBytes { get; internal set; }

            public long TxBytes { get; internal set; }

            public void Dispose()
            {
            }
        }
    }
}
