/*
 * Android half of the partial Configuration class, answering device and settings questions by
 * querying Android system services, build properties, package features and secure/global settings
 * each time a member is read, without caching. Most getters fall back to false when a system
 * service is unavailable. Notification state is read through Java reflection on AppOpsManager and
 * defaults to true if that lookup fails. The device identifier is the Android ID, optionally
 * prefixed with the IMEI when a marker file is present and phone-state permission is granted.
 * Location state combines a permission check from the permissions service with the system location
 * switch.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.Text.Format;
using Cytebex.Platform.Permissions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Microsoft.Maui.Devices;
using System.Diagnostics.CodeAnalysis;
using Java.Util;
using Android.App.Usage;
using Android.Net.Wifi;
using Android.Net;

namespace Cytebex.Platform.Configuration
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Singleton")]
    public partial class Configuration
    {
        public string MobileDeviceModel
        {
            get { return Android.OS.Build.Model; }
        }

        public bool IsCellularEnabled
        {
            get
            {
                // The cast passes null through if the service is missing, and the null-conditional
                // then makes the result false.
                var telephonyManager = (TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
                return telephonyManager?.DataEnabled ?? false;
            }
        }

        public bool IsEmulator
        {
            get
            {
                // The check is case-sensitive and is true if the build fingerprint contains any of
                // the three substrings. A null fingerprint makes every test false.
                return (Android.OS.Build.Fingerprint?.Contains("vbox") ?? false)
                    || (Android.OS.Build.Fingerprint?.Contains("generic") ?? false)
                    || (Android.OS.Build.Fingerprint?.Contains("vsemu") ?? false);
            }
        }

        public bool IsCellularCapable
        {
            get
            {
                // The local variable shadows the property name. It holds the answer for the most
                // recently inspected network, and the loop stops at the first network with a
                // cellular transport. Example: networks [wifi, cellular] give false, then true,
                // then break.
                var IsCellularCapable = false;
                
                var cm = (ConnectivityManager?)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);

                var an = cm?.GetAllNetworks();
                if (an is {})
                {
                    foreach(var n in an)
                    {
                        if (n != null)
                        {
                            // This may return null if a network record not being tracked
                            IsCellularCapable = cm?.GetNetworkCapabilities(n)?.HasTransport(TransportType.Cellular) ?? false;
                        }
                        if(IsCellularCapable == true)
                        {
                            break;
                        }
                    }
                }
                
                return IsCellularCapable;
            }
        }

        public bool IsInBackground
        {
            get
            {
                var isInBackground = false;
                // GetMyMemoryState fills the passed object with this process's state. Any
                // importance other than Foreground, including Visible, counts as background. This
                // reads the process directly, not the flag stored by UpdateApplicationState.
                ActivityManager.RunningAppProcessInfo myProcess = new ActivityManager.RunningAppProcessInfo();
                ActivityManager.GetMyMemoryState(myProcess);
                isInBackground = myProcess.Importance != Importance.Foreground;
                if (isInBackground)
                {
                    Log.Info(LogEnum.C0406, myProcess.Importance);
                }
                else
                {
                    Log.Info(LogEnum.C0407, myProcess.Importance);
                }

                return isInBackground;
            }
        }

        /// <summary>
        /// True only on the UI looper's thread. A thread without a looper gets null from MyLooper,
        /// which never equals the main looper.
        /// </summary>
        public bool IsMainThread => Looper.MyLooper() == Looper.MainLooper;

        public bool IsPhoneCallCapable
        {
            get { return Android.App.Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureTelephony); }
        }


        public bool IsWifiCapable
        {
            get { return Android.App.Application.Context.PackageManager.HasSystemFeature(PackageManager.FeatureWifi); }
        }

        public bool IsWifiEnabled
        {
            get
            {
                var wifiManager = (WifiManager?)Android.App.Application.Context.GetSystemService(Context.WifiService);
                return wifiManager?.IsWifiEnabled ?? false;
            }
        }

        public bool IsNotificationsEnabled
        {
            get { return IsNotificationEnabled(Android.App.Application.Context); }
        }

        public string PlatformLocale
        {
            get { return Java.Util.Locale.Default.ToString(); }
        }

        /// <summary>
        /// Always null on the Android side.
        /// </summary>
        public static string iOSPlatformLocale => null;

        /// <summary>
        /// Used as the initial value of AppLocale in the shared part, so it is read once when the
        /// instance is constructed.
        /// </summary>
        private static string DefaultAppLocale => Java.Util.Locale.Default.ToString();

        /// <summary>
        /// Looks up AppOpsManager's checkOpNoThrow(int, int, String) and its OP_POST_NOTIFICATION
        /// constant by reflection. It invokes that method with this app's uid and package name and
        /// compares the result to Allowed. Any exception along the way is swallowed.
        /// </summary>
        public bool IsNotificationEnabled(Context context)
        {
            AppOpsManager notificationManager = (AppOpsManager)context.GetSystemService(Context.AppOpsService);
            var applicationInfo = context.ApplicationInfo;
            var packageName = context.ApplicationContext.PackageName;
            var uid = applicationInfo.Uid;

            try
            {
                Java.Lang.Class appOpsClass = Java.Lang.Class.ForName(Java.Lang.Class.FromType(typeof(AppOpsManager)).CanonicalName);
                Java.Lang.Reflect.Method checkOpNoThrowMethod = appOpsClass.GetMethod("checkOpNoThrow", Java.Lang.Integer.Type, Java.Lang.Integer.Type, new Java.Lang.String().Class);

                // For a static field, Java reflection ignores the object argument, so the
                // Integer.Type passed here plays no part in the value read.
                int OP_POST_NOTIFICATION = appOpsClass.GetDeclaredField("OP_POST_NOTIFICATION").GetInt(Java.Lang.Integer.Type);

                return (int)checkOpNoThrowMethod.Invoke(notificationManager, OP_POST_NOTIFICATION, uid, packageName) == (int)AppOpsManagerMode.Allowed;

            }
            catch (System.Exception)
            {
            }
            // Reached only when reflection throws, in which case notifications are reported as
            // enabled.
            return true;
        }

        public bool IsCytebexPhone
        {
            get
            {
                // Only the existence of this fixed file name in the public Downloads directory is
                // tested, never its contents.
                var cytebexPhoneDetectionFile = "CzYgp99cuXlrdSu0bcIe.png";
                return System.IO.File.Exists(Path.Combine(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath, cytebexPhoneDetectionFile));
            }
        }

        public string UniqueDeviceIdentifier
        {
            get
            {
                // The Android ID is the base identifier on every path, including the error paths.
                var deviceIdentifier = Android.Provider.Settings.Secure
                    .GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
                if (IsCytebexPhone)
                {
                    var telephonyManager = (TelephonyManager)Android.App.Application.Context.GetSystemService(Context.TelephonyService);
                    try
                    {
                        // permission check, otherwise exception will be thrown when calling GetImei
                        if (Android.App.Application.Context.CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) == Permission.Granted)
                        {
                            // The result takes the form "<slot-0 IMEI>_<Android ID>". This happens
                            // only when the marker file exists and READ_PHONE_STATE has been
                            // granted.
                            return telephonyManager.GetImei(0) + "_" + deviceIdentifier;
                        }
                        else
                        {
                            //if IMEI is no returned due to permissinon not granted, return the device identifier back
                            return deviceIdentifier;
                            
                        }
                    }
                    catch (Java.Lang.SecurityException ex)
                    {
                        // After either exception is logged with the SDK level, control falls
                        // through to return the plain Android ID.
                        Log.Exception($"SecurityException occurred when request IMEI, sdk = {Android.OS.Build.VERSION.SdkInt}", ex);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Exception($"Exception occurred when request IMEI, sdk = {Android.OS.Build.VERSION.SdkInt}", ex);
                    }
                }
                return deviceIdentifier;
            }
        }

        /// <summary>
        /// Always true on Android.
        /// </summary>
        public bool IsBackgroundAppRefreshEnabled => true;

        public bool IsRestrictBackgroundDataEnabled
        {
            get
            {
                try 
                {
                        // RestrictBackgroundStatus is only read on API 24 (N) and later, and older
                        // versions report false. Only the Enabled status counts, so Whitelisted
                        // and Disabled both give false.
                        if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.N)
                        {
                            var connectivityManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
                            var restrictBackgroundStatus = connectivityManager.RestrictBackgroundStatus;

                            if (restrictBackgroundStatus == RestrictBackgroundStatus.Enabled)
                            {
                                return true;
                            }
                        }
                        return false;
                }
                catch (Exception ex) 
                {
                    Log.Exception("Error checking restricted background status", ex);
                    // Any failure while querying the connectivity service is logged and reported
                    // as not restricted.
                    return false;
                }

            }
        }

        public bool IsLocationServicesEnabled
        {
            get
            {
                // The LocationManager is consulted only when the LocationAlways permission is
                // granted. Otherwise the system location state stays false.
                PermissionStatus status = ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.LocationAlways);
                bool isLocationPermissionGranted = status == PermissionStatus.Granted;
                Log.Debug(LogEnum.P0037, status);
                bool isAndroidLocationServicesEnabled = false;
#pragma warning disable CA1416
                if (isLocationPermissionGranted)
                {
                    var lm = (LocationManager)global::Android.App.Application.Context.GetSystemService(Context.LocationService);
                    // API 28+ asks the LocationManager directly. Older versions read the
                    // LocationMode secure setting, where 0 means location is off.
                    if (BuildVersionCodes.P <= Android.OS.Build.VERSION.SdkInt)
                    {
                        isAndroidLocationServicesEnabled = lm.IsLocationEnabled;
                    }
                    else
                    {
                        isAndroidLocationServicesEnabled = Settings.Secure.GetInt(global::Android.App.Application.Context.ContentResolver, Settings.Secure.LocationMode) != 0;
                    }
#pragma warning restore CA1416
                    Log.Debug(LogEnum.P0289, isAndroidLocationServicesEnabled);
                }

                // On API 31 (S) and later the result is always true, although the checks above
                // still run and log. Example: on API 30 with permission granted but location
                // switched off, the result is false.
                return BuildVersionCodes.S <= Android.OS.Build.VERSION.SdkInt ? true : isLocationPermissionGranted && isAndroidLocationServicesEnabled;
            }
        }

        /// <summary>
        /// Has no effect on Android.
        /// </summary>
        public void PreventCloudBackup(string dirPath, bool preventBackup)
        {
        }

        public bool Is24HourFormat()
        {
            // Follows the system 12/24-hour preference for the application context.
            if (DateFormat.Is24HourFormat(global::Android.App.Application.Context))
            {
                return true;
            }
            return false;
        }

        public AutoTimeSettingType AutoTimeSetting()
        {
            // Gets the automatic-network-date-and-time setting. This feature may not be available on all devices, 
            // in which case android.provider.Settings.Global.getInt() will return 0.
            if (Settings.Global.GetInt(global::Android.App.Application.Context.ContentResolver, Settings.Global.AutoTime, 0) == 1)
            {
                // Only the value 1 counts as Enabled; any other value, including the default 0,
                // gives Disabled.
                return AutoTimeSettingType.Enabled;
            }
            else
            {
                return AutoTimeSettingType.Disabled;
            }
        }

        public DisplayInfo MobileDeviceScreenMetrics => DeviceDisplay.MainDisplayInfo;

        public void RunOnMainThread(Action action)
        {
            // Hands the action to MAUI's main-thread dispatcher. A caller on a background thread
            // does not wait for the action to finish.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(action);
        }
    }
}
