/*
 * Collects device, app, battery, storage and thread-pool readings and writes each report to the
 * log as one brace-wrapped key/value string. CheckSystemAtLaunch runs five one-off reports in a
 * fixed order. CheckSystem gathers a recurring snapshot; like most reports here, it fills a
 * Dictionary and formats it with DictToString before one Log call. Many readings are virtual
 * members that throw NotImplementedException in this class, so a platform subclass must override
 * them before CheckSystem can complete. Battery events are wired in the constructor and logged as
 * they arrive, and configuration and file-system services are fetched through ServiceUtil on every
 * call.
 */
using DateTime = System.DateTime;

using System.Globalization;
using System.IO;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using System;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cytebex.Platform.SystemMonitor
{
    public class BaseMonitor : ISystemMonitor
    {
        public BaseMonitor()
        {
            // Battery is static, so every constructed monitor attaches its own pair of handlers,
            // and each battery or energy-saver change is logged once per instance.
            Battery.EnergySaverStatusChanged += OnEnergySaverStatusChanged;
            
            Battery.BatteryInfoChanged += OnBatteryChanged;
        }

        public void CheckSystemAtLaunch()
        {
            // The order of these calls sets the order of the launch log entries: version tracking,
            // app, device, display, then the data and cache directory paths.
            GetVersionTrackInfo();
            GetAppInfo();
            GetMobileDeviceInfo();
            GetDeviceDisplayInfo();
            GetFileSystemInfo();
        }

        public virtual void CheckSystem()
        {
            // Available and maximum counts are read back to back and logged as "available/max";
            // for example, 30 free worker threads out of 32 gives "30/32".
            ThreadPool.GetAvailableThreads(out var availableWorkerThreads, out var availableIoThreads);
            ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var maxIoThreads);
            Dictionary<string, string> printDict = new Dictionary<string, string>();
            // Dictionary.Add throws on a repeated key, so every key in this snapshot must stay
            // unique.
            printDict.Add("IsInBackground", ServiceUtil.Get<IConfiguration>().IsInBackground.ToString());
            // SystemUptime, GetWiFiSignalStrength, IsPasscodeEnabled, IsScreenOff,
            // IsIgnoringBatteryOptimizations and SystemDriveInfo all throw NotImplementedException
            // in this class, so the snapshot only completes when a subclass overrides each of
            // them.
            printDict.Add("SystemUptime", SystemUptime.ToString());
            printDict.Add("wifiSignalStrength", GetWiFiSignalStrength.ToString());
            printDict.Add("IsPasscodeEnabled", IsPasscodeEnabled.ToString());
            printDict.Add("IsScreenOff", IsScreenOff.ToString());
            printDict.Add("IsWiFiEnabled", ServiceUtil.Get<IConfiguration>().IsWifiEnabled.ToString());
            printDict.Add("NetworkAccess", Connectivity.NetworkAccess.ToString());
            // Connection profiles are joined inside parentheses, for example "(WiFi, Cellular)";
            // an empty set logs "()".
            printDict.Add("ConnectionProfiles", "(" + string.Join(", ", Connectivity.ConnectionProfiles) + ")");
            printDict.Add("EnergySaverStatus", EnergySaverStatus.ToString());
            printDict.Add("IsIgnoringBatteryOptimizations", IsIgnoringBatteryOptimizations.ToString());
            // Integer division by 1048576 gives whole mebibytes rounded down, so 5,767,168 bytes
            // becomes 5.
            printDict.Add("DriveInfo.TotalFreeSpace", (SystemDriveInfo.TotalFreeSpace / (1024 * 1024)).ToString());
            printDict.Add("DriveInfo.AvailableFreeSpace", (SystemDriveInfo.AvailableFreeSpace / (1024 * 1024)).ToString());
            printDict.Add("AvailableStorageSize", (AvailableStorageSize / (1024 * 1024)).ToString());
            printDict.Add("IsStorageMemoryLow", ServiceUtil.Get<IFileSystem>().IsStorageMemoryLow.ToString());
            printDict.Add("AvailableWorkerThreads", $"{availableWorkerThreads}/{maxWorkerThreads}");
            printDict.Add("IsLocationServicesEnabled", $"{ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled}");
            Log.Info(LogEnum.P0271, args: new[] { DictToString(printDict) });
        }

        public virtual DriveInfo SystemDriveInfo => throw new NotImplementedException();

        /// <summary>
        /// The base version returns null, which makes AvailableStorageSize fall into its catch and
        /// report 0; a subclass override supplies the StorageInfo whose AvailableSpace is read.
        /// </summary>
        protected virtual StorageInfo GetStorageInformation()
        {
            return null;
        }

        public BatteryState BatteryState => Battery.State;
        public BatteryPowerSource PowerSource => Battery.PowerSource;
        /// <summary>
        /// Scaling the charge fraction by 100 and flooring gives a whole percent, so 0.456 becomes
        /// 45 rather than 46.
        /// </summary>
        public int RemainingChargePercent => (int)(Math.Floor(Battery.ChargeLevel * 100));
        public EnergySaverStatus EnergySaverStatus => Battery.EnergySaverStatus;
        public virtual bool IsIgnoringBatteryOptimizations => throw new NotImplementedException();
        public virtual bool IsScreenOff => throw new NotImplementedException();
        public virtual bool IsPasscodeEnabled => throw new NotImplementedException();
        public virtual double SystemUptime => throw new NotImplementedException();
        public virtual double GetWiFiSignalStrength => throw new NotImplementedException();

        public virtual bool AreNotificationsEnabled => throw new NotImplementedException();

        public virtual void OnEnergySaverStatusChanged(object sender, EnergySaverStatusChangedEventArgs e)
        {
            var energySaverStatus = e.EnergySaverStatus;
            Log.Info(LogEnum.P0163, args: new object[] { EnergySaverStatus == EnergySaverStatus.On });
        }

        private void OnBatteryChanged(object sender, BatteryInfoChangedEventArgs e)
        {
            var level = e.ChargeLevel;
            var state = e.State;
            var source = e.PowerSource;
            // Logs the event's charge level, state and power source as three arguments of one
            // entry.
            Log.Init(LogEnum.P0164, args: new object[] { level, state, source });
        }

        public long AvailableStorageSize
        {
            get
            {
                // Stays 0 when GetStorageInformation throws or returns null, because the resulting
                // exception is caught and only its message is logged.
                long totalBytes = 0;
                try
                {
                    totalBytes = GetStorageInformation().AvailableSpace;
                }
                catch (Exception ex)
                {
                    Log.Info(LogEnum.P0168, args: new[] { ex.Message });
                }
                return totalBytes;
            }
        }


        /// <summary>
        /// Plain holder for three byte counts filled in by a subclass's GetStorageInformation; only
        /// AvailableSpace is read in this class.
        /// </summary>
        protected internal class StorageInfo
        {
            private long totalSpace;
            private long freeSpace;
            private long availableSpace;

            public long TotalSpace { get { return totalSpace; } set { totalSpace = value; } }

            public long FreeSpace { get { return freeSpace; } set { freeSpace = value; } }

            public long AvailableSpace { get { return availableSpace; } set { availableSpace = value; } }

        }

        public void GetVersionTrackInfo()
        {
            // Only PreviousVersion, PreviousBuild, VersionHistory and BuildHistory use ?. and may
            // be null, which DictToString renders as an empty value; every other entry calls
            // ToString directly and needs a non-null value.
            IConfiguration file = ServiceUtil.Get<IConfiguration>();

            Dictionary<string, string> printDict = new Dictionary<string, string>();
            printDict.Add("IsFirstLaunchEver", file.VersionTrackingIsFirstLaunchEver.ToString());
            printDict.Add("IsFirstLaunchForCurrentVersion", file.VersionTrackingIsFirstLaunchForCurrentVersion.ToString());
            printDict.Add("IsFirstLaunchForCurrentBuild", file.VersionTrackingIsFirstLaunchForCurrentBuild.ToString());
            printDict.Add("CurrentVersion", file.VersionTrackingCurrentVersion.ToString());
            printDict.Add("CurrentBuild", file.VersionTrackingCurrentBuild.ToString());
            printDict.Add("PreviousVersion", file.VersionTrackingPreviousVersion?.ToString());
            printDict.Add("PreviousBuild", file.VersionTrackingPreviousBuild?.ToString());
            printDict.Add("FirstInstalledVersion", file.VersionTrackingFirstInstalledVersion.ToString());
            printDict.Add("FirstInstalledBuild", file.VersionTrackingFirstInstalledBuild.ToString());
            printDict.Add("VersionHistory", file.VersionTrackingVersionHistory?.ToString());
            printDict.Add("BuildHistory", file.VersionTrackingBuildHistory?.ToString());
            Log.Info(LogEnum.P0272, args: new[] { DictToString(printDict) });
        }

        public void GetAppInfo()
        {
            IConfiguration file = ServiceUtil.Get<IConfiguration>();
            Dictionary<string, string> printDict = new Dictionary<string, string>();
            // Each value is converted with ToString directly, so a null configuration value here
            // throws before anything is logged.
            printDict.Add("ApplicationName", file.ApplicationName.ToString());
            printDict.Add("ApplicationVersion", file.ApplicationVersion.ToString());
            printDict.Add("ApplicationVersionString", file.ApplicationVersionString.ToString());
            printDict.Add("ApplicationPackageName", file.ApplicationPackageName.ToString());
            printDict.Add("ApplicationBuild", file.ApplicationBuild.ToString());
            Log.Info(LogEnum.P0273, args: new[] { DictToString(printDict) });
        }

        public void GetMobileDeviceInfo()
        {
            IConfiguration file = ServiceUtil.Get<IConfiguration>();
            Dictionary<string, string> printDict = new Dictionary<string, string>();
            printDict.Add("MobileDeviceOSName", file.MobileDeviceOSName.ToString());
            printDict.Add("MobileDeviceOSVersion", file.MobileDeviceOSVersion.ToString());
            printDict.Add("MobileDeviceManufacturer", file.MobileDeviceManufacturer.ToString());
            printDict.Add("MobileDeviceModel", file.MobileDeviceModel.ToString());
            printDict.Add("MobileDeviceModelShared", file.MobileDeviceModelShared.ToString());
            printDict.Add("MobileDeviceIdiom", file.MobileDeviceIdiom.ToString());
            // Device and display details go to Log.Debug, while the other reports use Log.Info.
            Log.Debug(LogEnum.P0274, args: new[] { DictToString(printDict) });
        }

        public void GetDeviceDisplayInfo()
        {
            DisplayInfo info = ServiceUtil.Get<IConfiguration>().MobileDeviceScreenMetrics;

            Dictionary<string, string> printDict = new Dictionary<string, string>();
            // InvariantCulture keeps numeric output stable across locales, so a Density of 2.75
            // always prints with a dot.
            printDict.Add("Orientation", info.Orientation.ToString(CultureInfo.InvariantCulture));
            printDict.Add("Rotation", info.Rotation.ToString(CultureInfo.InvariantCulture));
            printDict.Add("Width", info.Width.ToString(CultureInfo.InvariantCulture));
            printDict.Add("Height", info.Height.ToString(CultureInfo.InvariantCulture));
            printDict.Add("Density", info.Density.ToString(CultureInfo.InvariantCulture));
            Log.Debug(LogEnum.P0275, args: new[] { DictToString(printDict) });
        }


        public void GetFileSystemInfo()
        {
            string appDirPath = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
            string cacheDirPath = Microsoft.Maui.Storage.FileSystem.CacheDirectory;
            Log.Info(LogEnum.P0250, args: new[] { appDirPath });
            Log.Info(LogEnum.P0251, args: new[] { cacheDirPath });
        }

        /// <summary>
        /// The base implementation reports zero for all four counters; subclasses may override it.
        /// </summary>
        public virtual NetworkUsage NetworkDataConsumption => new NetworkUsage(0, 0, 0, 0);

        /// <summary>
        /// Builds "{ key: value, ... }" in the dictionary's enumeration order, with ", " after each
        /// pair; A=1, B=2 gives "{ A: 1, B: 2,  }", an empty dictionary gives "{  }", and a null
        /// value adds nothing after its colon.
        /// </summary>
        private string DictToString(Dictionary<string,string> dict)
        {
            String toPrint = "{ ";

            dict.ToList().ForEach(x =>
            {
                toPrint = toPrint + x.Key + ": " + x.Value + ", ";
            });
            toPrint += " }";

            return toPrint;
        }

        public double DocumentDirectorySize
        {
            get
            {
                // Sums the LocalStorage tree in bytes and converts to decimal megabytes rounded to
                // two places, so 2,345,678 bytes gives 2.35.
                IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
                double totalBytesUsed = CalculateUsedSpace(fileSystem.LocalStorage.FullPath);
                double totalMBytesUsed = Math.Round(totalBytesUsed / 1000000.0, 2);
                return totalMBytesUsed;
            }
        }

        /// <summary>
        /// Recurses depth-first, adding the file lengths in this directory to the totals of every
        /// subdirectory. Exceptions from Directory.GetFiles or GetDirectories, such as for a
        /// missing or unreadable path, are not caught here and reach the caller.
        /// </summary>
        protected long CalculateUsedSpace(string path)
        {
            long totalSize = 0;

            foreach (string file in Directory.GetFiles(path))
            {
                FileInfo fileInfo = new FileInfo(file);
                totalSize += fileInfo.Length;
            }

            foreach (string subdir in Directory.GetDirectories(path))
            {
                totalSize += CalculateUsedSpace(subdir);
            }

            return totalSize;
        }

    }

}
