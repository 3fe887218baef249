/*
 * Collects device, battery, storage, network and app facts and writes them to the log as
 * brace-wrapped key/value strings. CheckSystemAtLaunch takes five one-off snapshots (version
 * tracking, app, device, display and file-system paths). CheckSystem takes a repeatable health
 * snapshot that reads the virtual platform properties, so a platform subclass must override the
 * throwing members before it is called. The constructor hooks static battery events so that
 * changes are logged as they happen. Storage figures come from an overridable StorageInfo lookup,
 * from DriveInfo, or from a recursive walk of local storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Xamarin.Essentials;
using IO = System.IO;

namespace Cytebex.Services.Platform.SystemMonitor;

public partial class BaseMonitor : ISystemMonitor
{
    /// <summary>
    /// The Battery events are static and hold a reference to this instance, so every monitor
    /// constructed keeps receiving and logging battery changes.
    /// </summary>
    public BaseMonitor()
    {
        Battery.EnergySaverStatusChanged += OnEnergySaverStatusChanged;
        Battery.BatteryInfoChanged += OnBatteryChanged;
    }

    /// <summary>
    /// Each step only logs and returns nothing. The steps are independent, so the order only sets
    /// the order of the log entries.
    /// </summary>
    public void CheckSystemAtLaunch()
    {
        GetVersionTrackInfo();
        GetAppInfo();
        GetMobileDeviceInfo();
        GetDeviceDisplayInfo();
        GetFileSystemInfo();
    }

    /// <summary>
    /// Most values here come from the virtual members below, which throw in this base class.
    /// Calling this on an instance that does not override them fails while the dictionary is being
    /// built, before anything is logged.
    /// </summary>
    public virtual void CheckSystem()
    {
        // These are the available and maximum worker threads of the pool, so a logged "30/32"
        // means two workers are busy. The completion-port counts are discarded.
        ThreadPool.GetAvailableThreads(out var workerThreads, out _);
        ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var _);

        // The byte counts are turned into MiB by integer division, which truncates. For example,
        // 5,000,000,000 bytes becomes 4882812 after the first division and 4768 after the second.
        var debugPrint = new Dictionary<string, string>
        {
            { "IsInBackground", ServiceUtil.Get<IConfiguration>().IsInBackground.ToString() },
            { "SystemUptime", SystemUptime.ToString() },
            { "wifiSignalStrength", GetWiFiSignalStrength.ToString() },
            { "IsPasscodeEnabled", IsPasscodeEnabled.ToString() },
            { "IsScreenOff", IsScreenOff.ToString() },
            { "IsWiFiEnabled", ServiceUtil.Get<IConfiguration>().IsWifiEnabled.ToString() },
            { "NetworkAccess", Connectivity.NetworkAccess.ToString() },
            { "ConnectionProfiles", "(" + string.Join(", ", Connectivity.ConnectionProfiles) + ")" },
            { "EnergySaverStatus", EnergySaverStatus.ToString() },
            { "IsIgnoringBatteryOptimizations", IsIgnoringBatteryOptimizations.ToString() },
            { "DriveInfo.TotalFreeSpace", (SystemDriveInfo.TotalFreeSpace / 1024 / 1024).ToString() },
            { "DriveInfo.AvailableFreeSpace", (SystemDriveInfo.AvailableFreeSpace / 1024 / 1024).ToString() },
            { "AvailableStorageSize", (AvailableStorageSize / 1024 / 1024).ToString() },
            { "IsStorageMemoryLow", ServiceUtil.Get<IFileSystem>().IsStorageMemoryLow.ToString() },
            { "AvailableWorkerThreads", $"{workerThreads}/{maxWorkerThreads}" },
            { "IsLocationServicesEnabled", $"{ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled}" }
        };

        // The dictionary is flattened by DictToString, so the whole snapshot goes out as a single
        // log entry.
        Log.Info(LogEnum.P0271, DictToString(debugPrint));
    }

    /// <summary>
    /// The current battery state of the device
    /// </summary>
    public BatteryState BatteryState => Battery.State;

    /// <summary>
    /// Information about the current power source of the device.
    /// </summary>
    public BatteryPowerSource PowerSource => Battery.PowerSource;

    /// <summary>
    /// Gets remaining charge of the battery in percent (0-100).
    /// </summary>
    public int RemainingChargePercent => (int)Math.Floor(Battery.ChargeLevel * 100.0d);

    /// <summary>
    /// Returns the current energy saver status of the device.
    /// </summary>
    public EnergySaverStatus EnergySaverStatus => Battery.EnergySaverStatus;

    /// <summary>
    /// This method is called when EnergySaverStatus changes.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public virtual void OnEnergySaverStatusChanged(object sender, EnergySaverStatusChangedEventArgs e)
    {
        // This logs whether saver mode is on by reading the current Battery status again, not the
        // value carried in the event args.
        Log.Info(LogEnum.P0163, $"{EnergySaverStatus == EnergySaverStatus.On}");
    }

    /// <summary>
    /// This method is called when Battery changes.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnBatteryChanged(object sender, BatteryInfoChangedEventArgs e)
    {
        // ChargeLevel is the raw fraction from the event, so it is logged as, for example, 0.5
        // rather than 50 as in RemainingChargePercent.
        var percent = e.ChargeLevel;
        var state = e.State;
        var source = e.PowerSource;

        Log.Init(LogEnum.P0164, $"{percent}", $"{state}", $"{source}");
    }

    /// <summary>
    /// Gets the available space size.
    /// </summary>
    /// <value>The available space size.</value>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
        Justification = "Description required for translation.")]
    public long AvailableStorageSize
    {
        // Any exception from the storage lookup is logged with its message and the property falls
        // back to 0. This includes the null that the base GetStorageInformation returns, so
        // callers never see an exception from this property.
        get
        {
            long availableSpace = 0;
            try
            {
                availableSpace = GetStorageInformation().AvailableSpace;
            }
            catch (Exception e)
            {
                Log.Info(LogEnum.P0168, e.Message);
            }

            return availableSpace;
        }
    }

    /// <summary>
    /// Platform subclasses return real figures here. Only AvailableSpace is read in this class.
    /// </summary>
    protected virtual StorageInfo GetStorageInformation()
    {
        return null;
    }

    /// <summary>
    /// Platforms override these; the base throws.
    /// </summary>
    public virtual IO.DriveInfo SystemDriveInfo => throw new NotImplementedException();
    public virtual bool IsIgnoringBatteryOptimizations => throw new NotImplementedException();
    public virtual bool IsScreenOff => throw new NotImplementedException();
    public virtual bool IsPasscodeEnabled => throw new NotImplementedException();
    public virtual double SystemUptime => throw new NotImplementedException();
    public virtual double GetWiFiSignalStrength => throw new NotImplementedException();
    public virtual bool AreNotificationsEnabled => throw new NotImplementedException();

    #region App Version info

    /// <summary>
    /// Entries read with ?. may be null, and DictToString then prints them as an empty value. The
    /// other entries call ToString directly, so they need non-null values from the configuration.
    /// </summary>
    public void GetVersionTrackInfo()
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        var versionTrackInfo = new Dictionary<string, string>
        {
            { "IsFirstLaunchEver", configuration.VersionTrackingIsFirstLaunchEver.ToString() },
            { "IsFirstLaunchForCurrentVersion", configuration.VersionTrackingIsFirstLaunchForCurrentVersion.ToString() },
            { "IsFirstLaunchForCurrentBuild", configuration.VersionTrackingIsFirstLaunchForCurrentBuild.ToString() },
            { "CurrentVersion", configuration.VersionTrackingCurrentVersion.ToString()},
            { "CurrentBuild", configuration.VersionTrackingCurrentBuild.ToString() },
            { "PreviousVersion", configuration.VersionTrackingPreviousVersion?.ToString() },
            { "PreviousBuild", configuration.VersionTrackingPreviousBuild?.ToString() },
            { "FirstInstalledVersion", configuration.VersionTrackingFirstInstalledVersion.ToString() },
            { "FirstInstalledBuild", configuration.VersionTrackingFirstInstalledBuild.ToString() },
            { "VersionHistory", configuration.VersionTrackingVersionHistory?.ToString() },
            { "BuildHistory", configuration.VersionTrackingBuildHistory?.ToString() }
        };

        Log.Info(LogEnum.P0272, DictToString(versionTrackInfo));
    }

    #endregion

    #region App info

    /// <summary>
    /// Every value is converted with ToString directly, so each application property must be
    /// non-null when this runs.
    /// </summary>
    public void GetAppInfo()
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        var appInfo = new Dictionary<string, string>
        {
            { "ApplicationName", configuration.ApplicationName.ToString()},
            { "ApplicationVersion", configuration.ApplicationVersion.ToString() },
            { "ApplicationVersionString", configuration.ApplicationVersionString.ToString() },
            { "ApplicationPackageName", configuration.ApplicationPackageName.ToString() },
            { "ApplicationBuild", configuration.ApplicationBuild.ToString() }
        };

        Log.Info(LogEnum.P0273, DictToString(appInfo));
    }

    #endregion

    #region MobileDevice info

    /// <summary>
    /// This is logged at debug level, unlike the app and version snapshots, which are logged at
    /// info level.
    /// </summary>
    public void GetMobileDeviceInfo()
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        var mobileDeviceInfo = new Dictionary<string, string>
        {
            { "MobileDeviceOSName", configuration.MobileDeviceOSName.ToString()},
            { "MobileDeviceOSVersion", configuration.MobileDeviceOSVersion.ToString() },
            { "MobileDeviceManufacturer", configuration.MobileDeviceManufacturer.ToString() },
            { "MobileDeviceModel", configuration.MobileDeviceModel.ToString() },
            { "MobileDeviceModelShared", configuration.MobileDeviceModelShared.ToString() },
            { "MobileDeviceIdiom", configuration.MobileDeviceIdiom.ToString()}
        };

        Log.Debug(LogEnum.P0274, DictToString(mobileDeviceInfo));
    }

    #endregion

    #region Device Display Screen Info

    /// <summary>
    /// Invariant culture keeps the number format fixed regardless of the device locale, so a
    /// density of 2.75 is always written with a dot.
    /// </summary>
    public void GetDeviceDisplayInfo()
    {
        var displayInfo = ServiceUtil.Get<IConfiguration>().MobileDeviceScreenMetrics;
        var deviceDisplayInfo = new Dictionary<string, string>
        {
            { "Orientation", displayInfo.Orientation.ToString(CultureInfo.InvariantCulture) },
            { "Rotation", displayInfo.Rotation.ToString(CultureInfo.InvariantCulture) },
            { "Width", displayInfo.Width.ToString(CultureInfo.InvariantCulture) },
            { "Height", displayInfo.Height.ToString(CultureInfo.InvariantCulture) },
            { "Density", displayInfo.Density.ToString(CultureInfo.InvariantCulture) }
        };

        Log.Debug(LogEnum.P0275, DictToString(deviceDisplayInfo));
    }

    #endregion

    #region File System Info

    /// <summary>
    /// This logs the Xamarin.Essentials app-data and cache directory paths as two separate entries.
    /// </summary>
    public void GetFileSystemInfo()
    {
        var defaultDbPath = Xamarin.Essentials.FileSystem.AppDataDirectory;
        var cacheDbPath = Xamarin.Essentials.FileSystem.CacheDirectory;
        Log.Info(LogEnum.P0250, $"{defaultDbPath}");
        Log.Info(LogEnum.P0251, $"{cacheDbPath}");
    }

    #endregion

    #region Network data usage

    /// <summary>
    /// The base reports zero usage in all four buckets. Platforms that can measure traffic override
    /// this.
    /// </summary>
    public virtual NetworkUsage NetworkDataConsumption => new NetworkUsage(0, 0, 0, 0);

    #endregion

    /// <summary>
    /// This is a plain holder for the byte counts a platform's GetStorageInformation fills in.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
        Justification = "Description required for translation.")]
    protected internal class StorageInfo
    {
        /// <summary>
        /// Gets or sets the total space.
        /// </summary>
        /// <value>The total space.</value>
        public long TotalSpace { get; set; }

        /// <summary>
        /// Gets or sets the free space.
        /// </summary>
        /// <value>The free space.</value>
        public long FreeSpace { get; set; }

        /// <summary>
        /// Gets or sets the available space.
        /// </summary>
        /// <value>The available space.</value>
        public long AvailableSpace { get; set; }
    }

    /// <summary>
    /// Each pair is appended as "key: value, " and the string is then closed with " }". A single
    /// pair X=1 therefore gives "{ X: 1,  }", with the trailing comma and a doubled space kept. A
    /// null value is concatenated as empty text.
    /// </summary>
    private string DictToString(Dictionary<string, string> dict)
    {
        var toPrint = "{ ";
        dict.ToList().ForEach(x => toPrint += x.Key + ": " + x.Value + ", ");
        toPrint += " }";
        return toPrint;
    }

    public double DocumentDirectorySize
    {
        get
        {
            var fileSystem = ServiceUtil.Get<IFileSystem>();
            // The recursive byte total is divided by 1,000,000 (decimal megabytes, not MiB) and
            // rounded to two places, so 1,234,567 bytes gives 1.23.
            return Math.Round(CalculateUsedSpace(fileSystem.LocalStorage.FullPath) / 1000000.0, 2);
        }
    }

    /// <summary>
    /// This sums the sizes of the files directly in path, then adds the recursive total of each
    /// subdirectory. An empty tree gives 0. A missing directory or an unreadable entry makes the
    /// System.IO call throw, and nothing here catches it.
    /// </summary>
    protected long CalculateUsedSpace(string path)
    {
        var length = 0L;
        foreach (var file in IO.Directory.GetFiles(path))
        {
            var fileInfo = new IO.FileInfo(file);
            length += fileInfo.Length;
        }

        // The recursion depth follows the depth of the directory tree.
        foreach (var dir in IO.Directory.GetDirectories(path)) length += CalculateUsedSpace(dir);
        return length;
    }
}

/// <summary>
/// This holds four traffic totals, split by cellular versus Wi-Fi and by past week versus past 24
/// hours.
/// </summary>
public class NetworkUsage
{
    public NetworkUsage(long cellularUsagePastWeek, long cellularUsagePast24Hours, long wifiUsagePastWeek, long wifiUsagePast24Hours)
    {
        CellularUsagePastWeek = cellularUsagePastWeek;
        CellularUsagePast24Hours = cellularUsagePast24Hours;
        WifiUsagePastWeek = wifiUsagePastWeek;
        WifiUsagePast24Hours = wifiUsagePast24Hours;
    }

    /// <summary>
    /// The constructor takes long counts, which are stored in these double properties.
    /// </summary>
    public double CellularUsagePastWeek { get; }

    public double CellularUsagePast24Hours { get; }

    public double WifiUsagePastWeek { get; }

    public double WifiUsagePast24Hours { get; }
}
