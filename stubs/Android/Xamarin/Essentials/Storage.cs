// Stands in for the platform half of Xamarin.Essentials' FileSystem, Preferences and SecureStorage:
// the app's folders and its key-value files, all under the app's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The app's own folders.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// The app's files folder (Context.FilesDir).
        /// </summary>
        public static string AppDataDirectory => Platform.AppContext.FilesDir.AbsolutePath;

        /// <summary>
        /// The app's cache folder (Context.CacheDir).
        /// </summary>
        public static string CacheDirectory => Platform.AppContext.CacheDir.AbsolutePath;

        /// <summary>
        /// Opens a file shipped in the app's Assets folder.
        /// </summary>
        public static Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(System.AppContext.BaseDirectory, "Assets", filename)));
    }

    /// <summary>
    /// Named files of string values, kept in shared_prefs beside the files folder as Android keeps
    /// shared preferences.
    /// </summary>
    internal static class SharedPreferences
    {
        private static readonly object sync = new object();

        private static string PathOf(string name) =>
            Path.Combine(Android.App.ContextImpl.Instance.DataDir, "shared_prefs", name + ".json");

        private static Dictionary<string, string> Read(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();

        internal static string Get(string name, string key)
        {
            lock (sync)
            {
                return Read(PathOf(name)).TryGetValue(key, out var value) ? value : null;
            }
        }

        internal static void Set(string name, string key, string value)
        {
            lock (sync)
            {
                var path = PathOf(name);
                var values = Read(path);
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }

    /// <summary>
    /// The app's preferences.
    /// </summary>
    public static class Preferences
    {
        internal static string SharedName => Platform.AppContext.PackageName + ".xamarinessentials";

        /// <summary>
        /// The string value stored under the key, or the default.
        /// </summary>
        public static string Get(string key, string defaultValue) => SharedPreferences.Get(SharedName, key) ?? defaultValue;

        /// <summary>
        /// Stores a string value under the key.
        /// </summary>
        public static void Set(string key, string value) => SharedPreferences.Set(SharedName, key, value);
    }

    /// <summary>
    /// Secret values, in a preferences file of their own inside the app's private data folder, where the
    /// keystore stand-in keeps its keys as well; this stand-in does not encrypt them.
    /// </summary>
    public static class SecureStorage
    {
        private static string SharedName => Preferences.SharedName + ".securestorage";

        /// <summary>
        /// The value stored under the key, or null.
        /// </summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(SharedPreferences.Get(SharedName, key));

        /// <summary>
        /// Stores the value under the key.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            SharedPreferences.Set(SharedName, key, value);
            return Task.CompletedTask;
        }
    }
}
