// Stand-in for the smaller Android namespaces the app calls (Android): manifest permissions, telephony
// (no modem on this machine), 24-hour format from the culture, location (on), the window and display
// (a display that is on), accessibility (off), display metrics (160 dpi), JavaCast, and the WebView stores
// (the phone stand-in has no WebView, so there is nothing to clear).
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
            public const string AccessBackgroundLocation = "android.permission.ACCESS_BACKGROUND_LOCATION";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
        public bool DataEnabled => false;

        public string GetImei(int slotIndex) => null;
    }
}

namespace Android.Text.Format
{
    public static class DateFormat
    {
        public static bool Is24HourFormat(Android.Content.Context context) =>
            System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H');
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public bool IsLocationEnabled => true;
    }
}

namespace Android.Views
{
    public enum DisplayState
    {
        Off = 1,
        On = 2
    }

    public class Display
    {
        public DisplayState State => DisplayState.On;
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new();
    }
}

namespace Android.Views.Accessibility
{
    public class AccessibilityManager : Java.Lang.Object
    {
        public bool IsEnabled => false;

        public bool IsTouchExplorationEnabled => false;
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public static int DensityDeviceStable => 160;

        public int DensityDpi => 160;
    }
}

namespace Android.Runtime
{
    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class => (T)(object)instance;
    }
}

namespace Android.Webkit
{
    public class CookieManager
    {
        public static CookieManager Instance { get; } = new();

        public void RemoveAllCookie()
        {
        }
    }

    public class WebStorage
    {
        public static WebStorage Instance { get; } = new();

        public void DeleteAllData()
        {
        }
    }
}
