/*
 * Collects device, app, battery, network and storage state and writes each group to the log as one
 * string built by DictToString. CheckSystemAtLaunch runs the one-time collectors in a fixed order,
 * and CheckSystem is the repeatable snapshot. The constructor wires battery and energy-saver
 * events to handlers that log each change. Shared settings come from the IConfiguration and
 * IFileSystem services fetched through ServiceUtil. Platform-specific values come from virtual
 * members that throw or return stubs here, so a subclass must supply them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Cytebex.Platform.Configuration;
using System.IO;
using Cytebex.Platform.File;
using FileSystem = Microsoft.Maui.Storage.FileSystem;
using IFileSystem = Cytebex.Platform.File.IFileSystem;

namespace Cytebex.Platform.SystemMonitor
{
  public class BaseMonitor : ISystemMonitor
  {
    /// <summary>
    /// Holds byte counts produced by GetStorageInformation; AvailableStorageSize reads
    /// AvailableSpace from it.
    /// </summary>
    protected internal class StorageInfo
    {
      public long TotalSpace { get; set; }

      public long FreeSpace { get; set; }

      public long AvailableSpace { get; set; }
    }

    /// <summary>
    /// The Battery events are static, so each instance created adds its own pair of handlers, and
    /// every change is logged once per instance.
    /// </summary>
    public BaseMonitor()
    {
      Battery.EnergySaverStatusChanged += OnEnergySaverStatusChanged;
      Battery.BatteryInfoChanged += OnBatteryChanged;
    }


    

    /// <summary>
    /// This method should be called on app launch and retrieves all information available
    /// </summary>
    public void CheckSystemAtLaunch() {
      // Runs the collectors in sequence, each logging its own dictionary, so an exception from one
      // stops the ones after it.
      this.GetVersionTrackInfo();
      this.GetAppInfo();
      this.GetMobileDeviceInfo();
      this.GetDeviceDisplayInfo();
      this.GetFileSystemInfo();
    }
    /**
     * Keep this method cross-platform when possible.
     */
    public virtual void CheckSystem()
    {
      //Collecting current info of available up worker threads
      ThreadPool.GetAvailableThreads(out var workerThreads, out _);

      //Collecting current info of max threads
      ThreadPool.GetMaxThreads(out var maxWorkerThreads, out _);

      // Entries are added in order, so in this base class the first throwing getter,
      // GetWiFiSignalStrength, aborts the method before anything is logged; a subclass must
      // override every virtual member read here.
      var systemInfo = new Dictionary<string, string>();
      systemInfo.Add("IsInBackground", ServiceUtil.Get<IConfiguration>().IsInBackground.ToString());
      systemInfo.Add("wifiSignalStrength", GetWiFiSignalStrength.ToString());
      systemInfo.Add("IsPasscodeEnabled", IsPasscodeEnabled.ToString());
      systemInfo.Add("IsScreenOff", IsScreenOff.ToString());
      systemInfo.Add("IsWiFiEnabled", ServiceUtil.Get<IConfiguration>().IsWifiEnabled.ToString());
      systemInfo.Add("NetworkAccess", Connectivity.NetworkAccess.ToString());
      systemInfo.Add("ConnectionProfiles", "(" + string.Join(", ", Connectivity.ConnectionProfiles) + ")");
      systemInfo.Add("EnergySaverStatus", EnergySaverStatus.ToString());
      systemInfo.Add("IsIgnoringBatteryOptimizations", IsIgnoringBatteryOptimizations.ToString());
      // Bytes become whole MiB by integer division, e.g. 5,000,000 gives 4882 after the first
      // division and 4 after the second.
      systemInfo.Add("DriveInfo.TotalFreeSpace", (SystemDriveInfo.TotalFreeSpace / 1024 / 1024).ToString());
      systemInfo.Add("DriveInfo.AvailableFreeSpace", (SystemDriveInfo.AvailableFreeSpace / 1024 / 1024).ToString());
      systemInfo.Add("AvailableStorageSize", (AvailableStorageSize / 1024 / 1024).ToString());
      systemInfo.Add("IsStorageMemoryLow", ServiceUtil.Get<IFileSystem>().IsStorageMemoryLow.ToString());
      // Logged as available/maximum, so 5/32 means 27 worker threads are busy.
      systemInfo.Add("AvailableWorkerThreads", $"{workerThreads}/{maxWorkerThreads}");
      systemInfo.Add("IsLocationServicesEnabled", $"{ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled}");

      Log.Info(LogEnum.P0271, nameof(CheckSystem), DictToString(systemInfo));
    }

    /// <summary>
    /// Throws in the base class; CheckSystem reads it, so a subclass must supply the drive.
    /// </summary>
    public virtual DriveInfo SystemDriveInfo => throw new NotImplementedException();

    /// <summary>
    /// Returns null here; AvailableStorageSize depends on its catch block to turn that into 0.
    /// </summary>
    protected virtual StorageInfo GetStorageInformation()
    {
      return null;
    }

    public BatteryState BatteryState => Battery.Default.State;

    public BatteryPowerSource PowerSource => Battery.Default.PowerSource;

    /// <summary>
    /// ChargeLevel runs from 0 to 1, so 0.567 becomes 56.7 and floors to 56.
    /// </summary>
    public int RemainingChargePercent => (int)Math.Floor(Battery.Default.ChargeLevel * 100);

    public EnergySaverStatus EnergySaverStatus => Battery.Default.EnergySaverStatus;

    public virtual bool IsIgnoringBatteryOptimizations => throw new NotImplementedException();

    public virtual bool IsScreenOff => throw new NotImplementedException();

    public virtual bool IsPasscodeEnabled => throw new NotImplementedException();

    public virtual double GetWiFiSignalStrength => throw new NotImplementedException();

    public virtual bool AreNotificationsEnabled => throw new NotImplementedException();

    /// <summary>
    /// Ignores the event args and reads the current status from Battery.Default, logging only
    /// whether energy saver is On.
    /// </summary>
    public virtual void OnEnergySaverStatusChanged(object sender, EnergySaverStatusChangedEventArgs e)
    {
      Log.Info(LogEnum.P0163, nameof(OnEnergySaverStatusChanged), EnergySaverStatus == EnergySaverStatus.On);
    }

    /// <summary>
    /// Level, state and source come from the event args rather than Battery.Default, so the log
    /// matches the reported change.
    /// </summary>
    private void OnBatteryChanged(object sender, BatteryInfoChangedEventArgs e)
    {
      double chargeLevel = e.ChargeLevel;
      BatteryState state = e.State;
      BatteryPowerSource source = e.PowerSource;

      Log.Init(LogEnum.P0164, nameof(OnBatteryChanged), chargeLevel, state, source);
    }

    /// <summary>
    /// Any failure, including the null returned by the base GetStorageInformation, is logged and
    /// reported as 0 bytes.
    /// </summary>
    public long AvailableStorageSize
    {
      get
      {
        long size = 0;
        try
        {
          size = GetStorageInformation().AvailableSpace;
        }
        catch (Exception ex)
        {
          Log.Exception("AvailableStorageSize error", ex, nameof(AvailableStorageSize));
        }
        return size;
      }
    }

    /// <summary>
    /// Get Version Track Information
    /// </summary>
    public void GetVersionTrackInfo()
    {
      IConfiguration config = ServiceUtil.Get<IConfiguration>();

      // PreviousVersion, PreviousBuild and both histories use ?. and may be stored as null; the
      // other values are converted directly and must be non-null.
      Dictionary<string, string> versionTrackingInfo = 
          new Dictionary<string, string>
        {
          {"IsFirstLaunchEver", config.VersionTrackingIsFirstLaunchEver.ToString()},
          {"IsFirstLaunchForCurrentVersion", config.VersionTrackingIsFirstLaunchForCurrentVersion.ToString()},
          {"IsFirstLaunchForCurrentBuild", config.VersionTrackingIsFirstLaunchForCurrentBuild.ToString()},
          {"CurrentVersion", config.VersionTrackingCurrentVersion.ToString()},
          {"CurrentBuild", config.VersionTrackingCurrentBuild.ToString()},
          {"PreviousVersion", config.VersionTrackingPreviousVersion?.ToString()},
          {"PreviousBuild", config.VersionTrackingPreviousBuild?.ToString()},
          {"FirstInstalledVersion", config.VersionTrackingFirstInstalledVersion.ToString()},
          {"FirstInstalledBuild", config.VersionTrackingFirstInstalledBuild.ToString()},
          {"VersionHistory", config.VersionTrackingVersionHistory?.ToString()},
          {"BuildHistory", config.VersionTrackingBuildHistory?.ToString()}
        };
      Log.Info(LogEnum.P0272, nameof(GetVersionTrackInfo), DictToString(versionTrackingInfo));
    }
    /// <summary>
    /// Get Basic App Info
    /// </summary>
    public void GetAppInfo()
    {
      // App Info
      IConfiguration config = ServiceUtil.Get<IConfiguration>();
      Dictionary<string, string> appInfo =
          new Dictionary<string, string>
        {
          {"ApplicationName", config.ApplicationName.ToString()},
          {"ApplicationVersion", config.ApplicationVersion.ToString()},
          {"ApplicationVersionString", config.ApplicationVersionString.ToString()},
          {"ApplicationPackageName", config.ApplicationPackageName.ToString()},
          {"ApplicationBuild", config.ApplicationBuild.ToString()}
        };
      Log.Info(LogEnum.P0273, nameof(GetAppInfo), DictToString(appInfo));
    }

    /// <summary>
    /// Get Device Information
    /// </summary>
    public void GetMobileDeviceInfo()
    {
      // Device Info
      IConfiguration config = ServiceUtil.Get<IConfiguration>();
      Dictionary<string, string> deviceInfo =
          new Dictionary<string, string>
        {
          { "MobileDeviceOSName", config.MobileDeviceOSName.ToString() },
          { "MobileDeviceOSVersion", config.MobileDeviceOSVersion.ToString() },
          { "MobileDeviceManufacturer", config.MobileDeviceManufacturer.ToString() },
          { "MobileDeviceModel", config.MobileDeviceModel.ToString() },
          { "MobileDeviceModelShared", config.MobileDeviceModelShared.ToString() },
          { "MobileDeviceIdiom", config.MobileDeviceIdiom.ToString() }
        };
      // Logged at debug level, unlike the app and version details.
      Log.Debug(LogEnum.P0274, nameof(GetMobileDeviceInfo), DictToString(deviceInfo));
    }
    /// <summary>
    /// Get device Screen metrics
    /// </summary>
    public void GetDeviceDisplayInfo()
    {
      // Numbers use the invariant culture, so a density of 2.75 logs with a period on any device
      // locale.
      DisplayInfo info = ServiceUtil.Get<IConfiguration>().MobileDeviceScreenMetrics;
      Dictionary<string, string> deviceInfo =
          new Dictionary<string, string>
        {
          { "Orientation", info.Orientation.ToString(System.Globalization.CultureInfo.InvariantCulture) },
          { "Rotation", info.Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture) },
          { "Width", info.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) },
          { "Height", info.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) },
          { "Density", info.Density.ToString(System.Globalization.CultureInfo.InvariantCulture) }
        };
      Log.Debug(LogEnum.P0275, nameof(GetDeviceDisplayInfo), DictToString(deviceInfo));
    }

    public void GetFileSystemInfo()
    {
      // FileSystem Info
      var appDataDirectory = FileSystem.AppDataDirectory;
      // FileSystem resolves to the MAUI storage class through the alias at the top, not to the
      // Cytebex file service.
      var cacheDirectory = FileSystem.CacheDirectory;

      Log.Info(LogEnum.P0250, nameof(GetFileSystemInfo), appDataDirectory);
      Log.Info(LogEnum.P0251, nameof(GetFileSystemInfo), cacheDirectory);
    }

    /// <summary>
    /// The base class reports zero in all four fields.
    /// </summary>
    public virtual NetworkUsage NetworkDataConsumption => new NetworkUsage(0, 0, 0, 0);

    /// <summary>
    /// Appends each entry as "key: value, " in enumeration order, so a and b map to "{ a: 1, b: 2,
    /// }", an empty dictionary gives "{  }", and a null value prints as nothing.
    /// </summary>
    private string DictToString(Dictionary<string, string> dict)
    {
      var toPrint = "{ ";
      dict.ToList().ForEach(x => { toPrint = toPrint + x.Key + ": " + x.Value + ", "; });
      toPrint += " }";
      return toPrint;
    }

    //Returns document directory size in MB
    public double DocumentDirectorySize
    {
      get
      {
        IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
        // Uses decimal megabytes rounded to two places, so 1,234,567 bytes gives 1.23.
        return Math.Round(CalculateUsedSpace(fileSystem.LocalStorage.FullPath) / (1000.0 * 1000.0), 2); //to get to megabyte (1 mb = 10^6 bytes)
      }
    }

    /// <summary>
    /// Sums file lengths in path and, by recursion, in every subdirectory; a file whose size can't
    /// be read is logged and adds nothing, but a failure to list a directory is not caught here.
    /// </summary>
    protected long CalculateUsedSpace(string path)
    {
      long totalSize = 0;

      //add file size
      foreach (string file in Directory.GetFiles(path))
      {
        try
        {
          FileInfo fileInfo = new FileInfo(file);
          totalSize += fileInfo.Length;
        }
        catch (Exception ex)
        {
          Log.Exception("Exception encountered while calculating document directory size", ex, nameof(CalculateUsedSpace));
        }
      }

      //add up the folders
      foreach (string directory in Directory.GetDirectories(path))
      {
        totalSize += CalculateUsedSpace(directory);
      }
      return totalSize;
    }
  }
}
