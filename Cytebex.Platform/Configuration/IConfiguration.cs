/*
 * Describes the device and app environment for platform code. It covers radio and connectivity
 * state, device and OS details, app and version-tracking details, locale, screen locking, time
 * settings and main-thread dispatch. Connectivity changes reach callers through the
 * ConnectivityStatusChanged event, and GetConnectivityStatus gives a value on demand. The file
 * also defines the ConnectivityStatus and NetworkType enums. AutoTimeSettingType, which
 * AutoTimeSetting returns, sits in a separate namespace.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
namespace Cytebex.Platform.Configuration
{
    public interface IConfiguration
    {
        bool IsCytebexPhone { get; }

        /// <summary>
        /// Enables connectivity feature for Android 14. This will trigger ConnectivityChanged event when network switches. 
        /// </summary>
        void RegisterConnectivityChangeOnAndroid14();
        bool IsEmulator { get; }
        /// <summary>
        /// Radios are described by separate flags: capability and enabled state here, and current
        /// activity in IsWifiActive and IsCellularActive.
        /// </summary>
        bool IsCellularCapable { get; }
        bool IsCellularEnabled { get; }
        bool IsWifiCapable { get; }
        bool IsWifiEnabled { get; }
        bool IsPhoneCallCapable { get; }

        bool IsWifiActive { get; }
        bool IsCellularActive { get; }
        bool IsLocationServicesEnabled { get; }
        bool IsBackgroundAppRefreshEnabled { get; }
        bool IsRestrictBackgroundDataEnabled { get; }
        bool IsDebug { get; }
        bool IsNotificationsEnabled { get; }
        bool IsInBackground { get; }

        string MobileDeviceModelShared { get; }
        string MobileDeviceModel { get; }
        string MobileDeviceOSVersion { get; }
        string MobileDeviceOSName { get; }
        string MobileDeviceManufacturer { get; }
        string MobileDeviceIdiom { get; }
        /// <summary>
        /// DisplayInfo comes from Microsoft.Maui.Devices and carries the screen's size, density and
        /// orientation.
        /// </summary>
        DisplayInfo MobileDeviceScreenMetrics { get; }

        string ApplicationName { get; }
        Version ApplicationVersion { get; }
        string ApplicationVersionString { get; }
        string ApplicationPackageName { get; }
        string ApplicationBuild { get; }

        // Version tracking
        bool VersionTrackingIsFirstLaunchEver { get; }
        bool VersionTrackingIsFirstLaunchForCurrentVersion { get; }
        bool VersionTrackingIsFirstLaunchForCurrentBuild { get; }
        string VersionTrackingCurrentVersion { get; }
        string VersionTrackingCurrentBuild { get; }
        string VersionTrackingPreviousVersion { get; }
        string VersionTrackingPreviousBuild { get; }
        string VersionTrackingFirstInstalledVersion { get; }
        string VersionTrackingFirstInstalledBuild { get; }
        string VersionTrackingVersionHistory { get; }
        string VersionTrackingBuildHistory { get; }

        string PlatformLocale { get; }
        /// <summary>
        /// Unlike the read-only PlatformLocale, AppLocale can be set, so the app's locale can
        /// differ from the platform's.
        /// </summary>
        string AppLocale { get; set; }
        bool AllowDisplaySleep { get; set; }

        /// <summary>
        /// Used together with RunOnMainThread to decide whether work must be dispatched to the main
        /// thread.
        /// </summary>
        bool IsMainThread { get; }
        void PreventScreenLocking();
        void AllowScreenLocking();
        void PreventCloudBackup(string dirPath, bool preventBackup);
        bool Is24HourFormat();
        /// <summary>
        /// Returns Unknown, Disabled or Enabled, as defined at the end of this file.
        /// </summary>
        AutoTimeSettingType AutoTimeSetting();
        void UpdateApplicationState(bool isInBackground);
        /// <summary>
        /// Declared as a method, next to the separate Wi-Fi and cellular properties above.
        /// </summary>
        bool IsWifiOffAndMobileDataDisabled();
        bool IsiOS { get; }
        bool IsAndroid { get; }
        string UniqueDeviceIdentifier { get; }

        /// <summary>
        /// Connectivity changed event
        /// </summary>
        event EventHandler<ConnectivityStatusChangedEventArgs> ConnectivityStatusChanged;

        /// <summary>
        /// Get the current connectivity status.
        /// </summary>
        /// <param name="recheckReachability">Force recheck reacability of the connectivity</param>
        ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false);

        /// <summary>
        /// Invoke action on main thread.
        /// </summary>
        /// <param name="action">Action to run</param>
        void RunOnMainThread(Action action);

        /// <summary>
        /// Connectivity profiles
        /// </summary>
        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }

        string BuildVersionString { get; }
        string BuildRegionString { get; }

        /// <summary>
        /// On resume, reset device to put in last known state in case Mono Runtime is stuck in a bad state
        /// </summary>
        void SynchronizeConnectivityStatus();
        /// <summary>
        /// Pairs with RegisterConnectivityChangeOnAndroid14, which sets up the change event on that
        /// platform version.
        /// </summary>
        void TriggerConnectivityChangesEventForAndroid14();
    }

    /// <summary>
    /// None is 0, so a default value means no connectivity. Connected is 1 and ConnectedReachable
    /// is 2, which GetConnectivityStatus may confirm by rechecking when asked.
    /// </summary>
    public enum ConnectivityStatus
    {
        None = 0,
        Connected,
        ConnectedReachable,
    }

    /// <summary>
    /// None is 0, Wifi is 1 and Cellular is 2.
    /// </summary>
    public enum NetworkType
    {
        None = 0,
        Wifi,
        Cellular,
    }
}

namespace Cytebex.Platform
{
    /// <summary>
    /// Declared in the parent Cytebex.Platform namespace, not the Configuration namespace, so
    /// callers need that namespace in scope. Unknown is 0 and is the default.
    /// </summary>
    public enum AutoTimeSettingType
    {
        Unknown,
        Disabled,
        Enabled
    }
}
