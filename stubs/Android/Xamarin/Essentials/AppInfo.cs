// Stands in for the platform half of Xamarin.Essentials' AppInfo and VersionTracking: the installed
// app's name, package and version, and the versions it was launched with before.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The installed app. Its manifest is the code's own attributes, and its version that of the
    /// assembly holding the app's Application class: Major.Minor.Build is the version name, Revision the
    /// version code.
    /// </summary>
    public static class AppInfo
    {
        private static Assembly AppAssembly => Platform.AppContext.GetType().Assembly;

        private static System.Version AssemblyVersion => AppAssembly.GetName().Version;

        /// <summary>
        /// The label of the launcher activity.
        /// </summary>
        public static string Name => ContextImpl.Instance.Manifest.Launcher?.GetCustomAttribute<ActivityAttribute>().Label;

        /// <summary>
        /// The package name.
        /// </summary>
        public static string PackageName => Platform.AppContext.PackageName;

        /// <summary>
        /// The version name, such as "1.0.0".
        /// </summary>
        public static string VersionString => AssemblyVersion.ToString(3);

        /// <summary>
        /// The version name as a Version.
        /// </summary>
        public static System.Version Version => System.Version.Parse(VersionString);

        /// <summary>
        /// The version code.
        /// </summary>
        public static string BuildString => AssemblyVersion.Revision.ToString();
    }

    /// <summary>
    /// The versions and builds the app has been launched with, oldest first, kept in the preferences.
    /// This launch is recorded the first time any member is read.
    /// </summary>
    public static class VersionTracking
    {
        private const string VersionsKey = "VersionTracking.Versions";
        private const string BuildsKey = "VersionTracking.Builds";

        private static readonly List<string> versions = Track(VersionsKey, AppInfo.VersionString, out isFirstLaunchForCurrentVersion, out previousVersion);
        private static readonly List<string> builds = Track(BuildsKey, AppInfo.BuildString, out isFirstLaunchForCurrentBuild, out previousBuild);
        private static readonly bool isFirstLaunchEver = versions.Count == 1 && isFirstLaunchForCurrentVersion;
        private static readonly bool isFirstLaunchForCurrentVersion;
        private static readonly bool isFirstLaunchForCurrentBuild;
        private static readonly string previousVersion;
        private static readonly string previousBuild;

        /// <summary>
        /// Reads the history under the key and adds the current value when it is new. The previous value
        /// is the one launched before the current one.
        /// </summary>
        private static List<string> Track(string key, string current, out bool isFirst, out string previous)
        {
            var history = (SharedPreferences.Get(Preferences.SharedName, key) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            isFirst = !history.Contains(current);
            if (isFirst)
            {
                history.Add(current);
                SharedPreferences.Set(Preferences.SharedName, key, string.Join("|", history));
            }
            var index = history.IndexOf(current);
            previous = index > 0 ? history[index - 1] : null;
            return history;
        }

        public static bool IsFirstLaunchEver => isFirstLaunchEver;
        public static bool IsFirstLaunchForCurrentVersion => isFirstLaunchForCurrentVersion;
        public static bool IsFirstLaunchForCurrentBuild => isFirstLaunchForCurrentBuild;
        public static string CurrentVersion => AppInfo.VersionString;
        public static string CurrentBuild => AppInfo.BuildString;
        public static string PreviousVersion => previousVersion;
        public static string PreviousBuild => previousBuild;
        public static string FirstInstalledVersion => versions.FirstOrDefault();
        public static string FirstInstalledBuild => builds.FirstOrDefault();
        public static IEnumerable<string> VersionHistory => versions;
        public static IEnumerable<string> BuildHistory => builds;
    }
}
