// Stand-in for Android.OS (Android): build facts from this machine at a fixed API level, the main looper
// (the MAUI main thread stand-in), the data and downloads folders (in the app's data folder) and power.
using System.Runtime.InteropServices;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        N = 24,
        P = 28,
        S = 31,
        UpsideDownCake = 34
    }

    public static class Build
    {
        public static string Model => System.Environment.MachineName;

        public static string Fingerprint => RuntimeInformation.OSDescription;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    public class Looper
    {
        public static Looper MainLooper { get; } = new();

        public static Looper MyLooper() => Microsoft.Maui.ApplicationModel.MainThread.IsMainThread ? MainLooper : null;
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        public static Java.IO.File DataDirectory => new(Microsoft.Maui.Storage.FileSystem.AppDataDirectory);

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, type));
    }

    public class PowerManager : Java.Lang.Object
    {
        public bool IsInteractive => true;

        public bool IsPowerSaveMode => false;

        public bool IsIgnoringBatteryOptimizations(string packageName) => true;
    }
}
