/*
 * Device and application configuration contract. It offers read-only capability flags, device and
 * app identity strings, version-tracking values and platform checks. It also has a few actions for
 * screen locking, cloud backup, background state and main-thread dispatch. Connectivity is the one
 * part with change notification, through ConnectivityStatusChanged alongside the pull-style
 * GetConnectivityStatus. DisplayInfo and ConnectionProfile come from Xamarin.Essentials.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace Cytebex.Services.Platform.Configuration
{
    public interface IConfiguration
    {
        bool IsCytebexPhone { get; }
        bool IsEmulator { get; }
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
        /// A Xamarin.Essentials display value holding size, density and orientation, not a string
        /// like the neighbouring device fields.
        /// </summary>
        DisplayInfo MobileDeviceScreenMetrics { get; }

        string ApplicationName { get; }
        /// <summary>
        /// The Version form supports ordered comparison, which ApplicationVersionString and
        /// ApplicationBuild, as plain strings, do not.
        /// </summary>
        Version ApplicationVersion { get; }
        string ApplicationVersionString { get; }
        string ApplicationPackageName { get; }
        string ApplicationBuild { get; }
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

        String PlatformLocale { get; }
        /// <summary>
        /// The only settable property in the interface; every other property is read-only.
        /// </summary>
        bool AllowDisplaySleep { get; set; }
        bool IsMainThread { get; }

        void PreventScreenLocking();
        void AllowScreenLocking();
        void PreventCloudBackup(string dirPath, bool preventBackup);
        bool Is24HourFormat();
        /// <summary>
        /// Returns AutoTimeSettingType, whose Unknown member is zero and is therefore also the
        /// enum's default value.
        /// </summary>
        AutoTimeSettingType AutoTimeSetting();

        /// <summary>
        /// IsInBackground is read-only here, and this method is the interface's only member that
        /// takes a background flag.
        /// </summary>
        void UpdateApplicationState(bool isInBackground);

        bool IsiOS { get; }
        bool IsAndroid { get; }

        string UniqueDeviceIdentifier { get; }

        bool IsBluetoothPermissionGranted { get; }

        #region Connectivity

        event EventHandler<ConnectivityStatusChangedEventArgs> ConnectivityStatusChanged;

        /// <summary>
        /// Gets the overall connectivity status of the device. If any rechecks are needed for reachability, they will also be performed. 
        /// </summary>
        /// <param name="recheckReachability">If true, checks again for Internet reachability at the time of the method call, but just once. Default is false.</param>
        /// <returns>ConnectivityStatus</returns>
        ConnectivityStatus GetConnectivityStatus(bool recheckReachability = false);

        #endregion

        /// <summary>
        /// Takes a plain System.Action; IsMainThread lets a caller tell whether dispatching is
        /// needed at all.
        /// </summary>
        void RunOnMainThread(System.Action action);

        /// <summary>
        ///     List of connection profiles in order of priority Ethernet, Wifi, Cell, Bluetooth, Other
        /// </summary>
        IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }
}
