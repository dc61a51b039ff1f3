/*
 * Checks whether a newer app build is published and opens the platform store.
 * FetchAppVersionFromServer fetches a version file through the IMerlinDotNet service set by
 * Initialize and picks the Android or iOS list. It finds the entry whose id equals the package
 * name and checks the device OS against that entry's minimum. It reports true only when the listed
 * version is greater than the installed one. A flag guarded by a lock lets only one check run at a
 * time per instance, and callers reach the shared instance through SharedInstance. FormatVersion
 * turns version strings into System.Version objects for both comparisons.
 */
using System;
using System.Threading.Tasks;
using Cytebex.Core.Logging;
using Cytebex.Platform.Configuration;
using Cytebex.Shared.MerlinDotNetService;
using Newtonsoft.Json;
using Microsoft.Maui.ApplicationModel;
using Cytebex.Core.Repository;

namespace Cytebex.Shared.InAppUpdateService;

public class InAppUpdateService : IInAppUpdateService
{

    #region Instance

    /// <summary>
    /// PublicationOnly lets racing threads each run the factory but publishes only the first
    /// result. The constructor does nothing, so discarded instances have no effect.
    /// </summary>
    private static readonly Lazy<IInAppUpdateService> instance = new Lazy<IInAppUpdateService>(() =>
    {
        return new InAppUpdateService();
    }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

    /// <summary>
    /// Object to the lock for instance member.
    /// </summary>
    private readonly object inAppUpdateLock = new object();

    /// <summary>
    /// Gets the shared instance.
    /// </summary>
    /// <value>
    /// The shared instance.
    /// </value>
    public static IInAppUpdateService SharedInstance
    {
        get
        {
            return instance.Value;
        }
    }

    #endregion

    #region Fields

    private IMerlinDotNet merlinDotNetService;

    /// <summary>
    /// FetchAppVersionFromServer sets and clears this under inAppUpdateLock; true means a check is
    /// running on this instance.
    /// </summary>
    public bool InAppUpdateInProgress;

    #endregion

    #region Constructors

    public InAppUpdateService()
    {

    }

    #endregion

    /// <summary>
    /// Initialize the MerlinDotNet Service
    /// </summary>
    /// <param name="merlinDotNetService"></param>

    public void Initialize(IMerlinDotNet merlinDotNetService)
    {
        // Must run before FetchAppVersionFromServer. With no service set, the call there throws,
        // the general catch logs the exception and the method returns false.
        this.merlinDotNetService = merlinDotNetService;
    }

    /// <summary>
    /// Method to fetch app version from the server and to compare version in server.
    /// </summary>
    /// <param name="appVersionFileUrl"></param>
    /// <returns>true if update is available, otherwise false</returns>
    public async Task<bool> FetchAppVersionFromServer(String appVersionFileUrl)
    {
        String applicationVersionFromJSONFile = string.Empty;

        // Tests and sets the flag inside one lock, so a second concurrent caller returns false at
        // once instead of waiting. A lock cannot span the await below, so a separate lock in
        // finally clears the flag.
        lock (inAppUpdateLock)
        {
            if (InAppUpdateInProgress)
            {
                Log.Info(LogEnum.C1758, nameof(FetchAppVersionFromServer));
                // This return sits outside the try, so the finally does not clear the flag that
                // the running call still owns.
                return false;
            }
            InAppUpdateInProgress = true;
        }

        try
        {
            
            Log.Debug(LogEnum.C1743, nameof(FetchAppVersionFromServer), appVersionFileUrl);
            var response = await merlinDotNetService.FetchAppVersionFromServer(appVersionFileUrl).ConfigureAwait(false);
            Log.Debug(LogEnum.C1746, nameof(FetchAppVersionFromServer), response);

            if (response != null && response.IsSuccessful())
            {
                if (response.ResponseObject == null)
                {
                    Log.Debug(LogEnum.C1759, nameof(FetchAppVersionFromServer));
                    return false;
                }
                Log.Debug(LogEnum.C1746, nameof(FetchAppVersionFromServer), response.ResponseObject);

                var serverApp = response.ResponseObject.App;
                if (serverApp == null)
                {
                    return false;
                }

                var serverVersionInfoList = new System.Collections.Generic.List<Data.VersionInfo>();

                // Any platform not reported as Android reads the iOS list.
                if (ServiceUtil.Get<IConfiguration>().IsAndroid)
                {
                    if (serverApp.Android == null || serverApp.Android.Count == 0)
                    {
                        Log.Debug(LogEnum.C1754, nameof(FetchAppVersionFromServer));
                        return false;
                    }

                    foreach (var androidEntry in serverApp.Android)
                    {
                        serverVersionInfoList.Add(androidEntry);
                    }
                }
                else
                {
                    if (serverApp.IOS == null || serverApp.IOS.Count == 0)
                    {
                        Log.Debug(LogEnum.C1755, nameof(FetchAppVersionFromServer));
                        return false;
                    }
                    foreach (var iosEntry in serverApp.IOS)
                    {
                        serverVersionInfoList.Add(iosEntry);
                    }
                }

                if (serverVersionInfoList.Count > 0)
                {
                    // Only the first entry whose id equals the package name (ordinal,
                    // case-sensitive comparison) is used. Every branch inside breaks, so later
                    // entries with the same id are ignored, and no match leaves the version empty.
                    foreach (var versionInfo in serverVersionInfoList)
                    {
                        if (String.Equals(ServiceUtil.Get<IConfiguration>().ApplicationPackageName, versionInfo.ID, StringComparison.Ordinal))
                        {
                            // A matching entry without a minimum OS version also ends the search
                            // with the version still empty, so the method returns false.
                            if (versionInfo.MinimumOSVersion == null)
                                break;

                            var osVersion = FormatVersion(ServiceUtil.Get<IConfiguration>().MobileDeviceOSVersion);
                            var minimumOSVersion = FormatVersion(versionInfo.MinimumOSVersion);

                            if (osVersion == null || minimumOSVersion == null)
                            {
                                Log.Debug(LogEnum.C1800, nameof(FetchAppVersionFromServer));
                                return false;
                            }

                            // Version.CompareTo treats missing components as lower. Device OS 16.4
                            // against minimum 15.0 gives 1, so the entry's version is taken.
                            // Device OS 15.0 against minimum 15.0.0 gives -1, because the
                            // undefined build number counts as less than 0.
                            var osVersionComparison = osVersion.CompareTo(minimumOSVersion);
                            Log.Debug(LogEnum.C1797, nameof(FetchAppVersionFromServer), osVersionComparison);
                            if (osVersionComparison > 0 || osVersionComparison == 0)
                            {
                                applicationVersionFromJSONFile = versionInfo.Version;
                                break;
                            }
                            else
                            {
                                Log.Debug(LogEnum.C1796, nameof(FetchAppVersionFromServer));
                                break;
                            }
                        }
                    }
                }

                Log.Debug(LogEnum.C1747, nameof(FetchAppVersionFromServer), applicationVersionFromJSONFile);
                if (string.IsNullOrEmpty(applicationVersionFromJSONFile))
                {
                    return false;
                }

                var serverVersion = FormatVersion(applicationVersionFromJSONFile);
                var currentVersion = FormatVersion(ServiceUtil.Get<IConfiguration>().ApplicationVersionString);

                if (serverVersion == null || currentVersion == null)
                {
                    Log.Debug(LogEnum.C1800, nameof(FetchAppVersionFromServer));
                    return false;
                }

                // Only a strictly greater version counts: server 2.4.1 against installed 2.4.0
                // returns true, while equal versions return false.
                if (serverVersion.CompareTo(currentVersion) > 0)
                {
                    Log.Debug(LogEnum.C1748, nameof(FetchAppVersionFromServer));
                    return true;
                }
                Log.Debug(LogEnum.C1757, nameof(FetchAppVersionFromServer));
                return false;
            }
            else
            {
                Log.Debug(LogEnum.C1749, nameof(FetchAppVersionFromServer));
                return false;
            }
        }
        catch (JsonException ex)
        {
            // Logged with the same code as FormatException and any other exception; all three
            // catches return false.
            Log.Debug(LogEnum.C1752, nameof(FetchAppVersionFromServer), ex);
            return false;
        }
        catch (FormatException ex)
        {
            Log.Debug(LogEnum.C1752, nameof(FetchAppVersionFromServer), ex);
            return false;
        }
        catch (Exception ex)
        {
            Log.Debug(LogEnum.C1752, nameof(FetchAppVersionFromServer), ex);
            return false;
        }
        finally
        {
            // Runs after every return in the try, including a true result, so the next call can
            // proceed.
            lock (inAppUpdateLock)
            {
                InAppUpdateInProgress = false;
            }
        }
    }

    /// <summary>
    /// Appends a trailing zero as required to match the version string with C# version object.
    /// </summary>
    /// <param name="osVersionString"></param>
    /// <returns></returns>
    private Version FormatVersion(string osVersionString)
    {
        if (string.IsNullOrEmpty(osVersionString))
        {
            Log.Debug(LogEnum.C1799, nameof(FormatVersion));
            return null;
        }

        // Version object can parse version string with format "1.2.3.4" or "1.2.3" or "1.2".
        if (Version.TryParse(osVersionString, out var osVersion))
        {
            return osVersion;
        }

        // Retries with .0 appended so that a single number parses. For example, 17 fails the first
        // TryParse, but 17.0 succeeds as major 17, minor 0. Text such as 17.0.1-beta fails both
        // attempts and yields null.
        if (Version.TryParse(osVersionString + ".0", out osVersion))
        {
            return osVersion;
        }

        Log.Debug(LogEnum.C1798, nameof(FormatVersion), "Invalid version format");

        return null;
    }

    /// <summary>
    ///   Opens the App Store/ Play Store asynchronously
    /// </summary>
    /// <returns>true if open is success, else false</returns>
    public async Task<bool> OpenApplicationStoreAsync()
    {
        string appPackageName = ServiceUtil.Get<IConfiguration>().ApplicationPackageName;
        // Strips the trademark sign from the application name before it goes into the App Store
        // URL.
        string replacedAppName = ServiceUtil.Get<IConfiguration>().ApplicationName.Replace("™", "", StringComparison.Ordinal);
        try
        {
            Uri uri;
            bool opened = true;

            if (ServiceUtil.Get<IConfiguration>().IsAndroid)
            {
                uri = new Uri(string.Format("https://play.google.com/store/apps/details?id={0}", appPackageName));
                // On Android, the result of TryOpenAsync is returned to the caller.
                opened = await Launcher.Default.TryOpenAsync(uri).ConfigureAwait(false);
            }
            else
            {
                uri = new Uri("http://appstore.com/" + replacedAppName );
                // On other platforms, the launch is posted to the main thread and not awaited, so
                // opened stays true whatever the launcher does.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Launcher.Default.TryOpenAsync(uri).ConfigureAwait(false);
                });
            }
            Log.Debug(LogEnum.C1739, nameof(OpenApplicationStoreAsync));
            return opened;
        }
        catch (Exception ex)
        {
            Log.Debug(LogEnum.C1742, nameof(OpenApplicationStoreAsync), ex);
            return false;
        }
    }
}
