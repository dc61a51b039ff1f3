using Microsoft.Maui.Devices;
using System.IO;

namespace Cytebex.Platform.SystemMonitor
{
    /// <summary>
    /// Device and app state built on MAUI device types (BatteryState, BatteryPowerSource,
    /// EnergySaverStatus).
    /// </summary>
    public interface ISystemMonitor
    {
        /// <summary>
        /// Gets the <see cref="DriveInfo"/> of the system drive.
        /// </summary>
        DriveInfo SystemDriveInfo { get; }

        /// <summary>
        /// Gets the available storage size on the system drive.
        /// </summary>
        long AvailableStorageSize { get; }

        /// <summary>
        /// The remaining charge percent for the battery.
        /// </summary>
        int RemainingChargePercent { get; }

        /// <summary>
        /// Gets the state of the battery.
        /// </summary>
        BatteryState BatteryState { get; }

        /// <summary>
        /// Gets the power source of the battery.
        /// </summary>
        BatteryPowerSource PowerSource { get; }

        EnergySaverStatus EnergySaverStatus { get; }

        bool IsIgnoringBatteryOptimizations { get; }

        bool IsScreenOff { get; }

        bool IsPasscodeEnabled { get; }

        /// <summary>
        /// This is a property despite its method-style name, so it is read without parentheses.
        /// </summary>
        double GetWiFiSignalStrength { get; }

        void CheckSystemAtLaunch();

        void CheckSystem();

        /// <summary>
        /// These Get methods return void, so whatever they collect is kept or reported by the
        /// implementation rather than returned to the caller.
        /// </summary>
        void GetVersionTrackInfo();

        void GetAppInfo();

        void GetMobileDeviceInfo();

        void GetDeviceDisplayInfo();

        void GetFileSystemInfo();

        bool AreNotificationsEnabled { get; }

        NetworkUsage NetworkDataConsumption { get; }

        double DocumentDirectorySize { get; }
    }
}
