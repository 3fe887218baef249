using Microsoft.Maui.Devices;
using System.IO;

namespace Cytebex.Platform.SystemMonitor
{
    /// <summary>
    /// The Get...Info methods return void, so like CheckSystem their information is not returned to
    /// the caller.
    /// </summary>
    public interface ISystemMonitor
    {
        DriveInfo SystemDriveInfo { get; }

        long AvailableStorageSize { get; }

        /// <summary>
        /// A whole percent, so a charge level of 0.85 reads as 85.
        /// </summary>
        int RemainingChargePercent { get; }

        BatteryState BatteryState { get; }

        BatteryPowerSource PowerSource { get; }

        /// <summary>
        /// The Essentials status can be Unknown as well as On or Off.
        /// </summary>
        EnergySaverStatus EnergySaverStatus { get; }

        bool IsIgnoringBatteryOptimizations { get; }

        bool IsScreenOff { get; }

        bool IsPasscodeEnabled { get; }

        // Total time elapsed since device boot, including deep sleep
        double SystemUptime { get; }

        /// <summary>
        /// A property despite the Get prefix; it is read, not called.
        /// </summary>
        double GetWiFiSignalStrength { get; }

        /// <summary>
        /// call this method before lunching the app this will enable the platform to logs the values at launch time
        /// </summary>
        void CheckSystemAtLaunch();

        /// <summary>
        /// Call this method to log the platform and monitor system values. (for example battery charge , available storage etc)
        /// </summary>
        void CheckSystem();

        /// <summary>
        /// Get the version, build and first installed and last updated information from the device.
        /// </summary>
        void GetVersionTrackInfo();

        /// <summary>
        /// Get information about the app, including namespaces, version, build and theme information.
        /// </summary>
        void GetAppInfo();

        /// <summary>
        /// Get basic information about the device including model, manufacturer, name, device type, platform and OS version.
        /// </summary>
        void GetMobileDeviceInfo();

        /// <summary>
        /// Get information about the device's current display, includes width, height, scale, orientation and rotation.
        /// </summary>
        void GetDeviceDisplayInfo();

        /// <summary>
        /// Get information about the device's current file system, includes available free space and total space.
        /// </summary>
        void GetFileSystemInfo();

        /// <summary>
        /// Get device notification status
        /// </summary>
        bool AreNotificationsEnabled { get; }

        /// <summary>
        /// Network bandwidth used by iOS for the app since they last rebooted.
        /// </summary>
        NetworkUsage NetworkDataConsumption { get; }

        /// <summary>
        /// A double, unlike the long AvailableStorageSize.
        /// </summary>
        double DocumentDirectorySize { get; }

    }
}
