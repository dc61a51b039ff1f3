// Stand-in for Android.Provider.Settings (Android): the settings this machine can answer
// (the Android id from /etc/machine-id, automatic time on); any other setting has its default.
namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            public const string LocationMode = "location_mode";

            public static string GetString(Android.Content.ContentResolver resolver, string name) =>
                name == AndroidId ? MachineId : null;

            public static int GetInt(Android.Content.ContentResolver resolver, string name, int def = 0) =>
                name == LocationMode ? 3 : def;

            private static string MachineId => File.Exists("/etc/machine-id")
                ? File.ReadAllText("/etc/machine-id").Trim()[..16]
                : Environment.MachineName;
        }

        public static class Global
        {
            public const string AutoTime = "auto_time";

            public static int GetInt(Android.Content.ContentResolver resolver, string name, int def) =>
                name == AutoTime ? 1 : def;
        }
    }
}
