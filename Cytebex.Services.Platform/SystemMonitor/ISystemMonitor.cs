/*
 * Declares a device status reader. Its properties report storage, battery charge and state, power
 * source, energy saver, screen, passcode, uptime, Wi-Fi signal, notification and network usage,
 * using Xamarin.Essentials types where it can. Its void methods run launch-time and general system
 * checks and gather version, app, device, display and file-system details.
 */
using System.IO;
using Xamarin.Essentials;

namespace Cytebex.Services.Platform.SystemMonitor;

public interface ISystemMonitor
{
    DriveInfo SystemDriveInfo { get; }
    long AvailableStorageSize { get; }
    int RemainingChargePercent { get; }
    BatteryState BatteryState { get; }
    BatteryPowerSource PowerSource { get; }
    EnergySaverStatus EnergySaverStatus { get; }
    bool IsIgnoringBatteryOptimizations { get; }
    bool IsScreenOff { get; }
    bool IsPasscodeEnabled { get; }
    double SystemUptime { get; }
    double GetWiFiSignalStrength { get; }
    void CheckSystemAtLaunch();
    void CheckSystem();
    void GetVersionTrackInfo();
    void GetAppInfo();
    void GetMobileDeviceInfo();
    void GetDeviceDisplayInfo();
    void GetFileSystemInfo();
    bool AreNotificationsEnabled { get; }
    NetworkUsage NetworkDataConsumption { get; }
    double DocumentDirectorySize { get; }
}
