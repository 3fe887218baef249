using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.SystemMonitor;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Cytebex.Services.Platform.File
{
    /// <summary>
    /// Implement the File System
    /// </summary>
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// PublicationOnly may run the constructor on more than one thread at once, but only one
        /// instance is ever published.
        /// </summary>
        private static Lazy<IFileSystem> instance = new Lazy<IFileSystem>(() => new FileSystem(), LazyThreadSafetyMode.PublicationOnly);
        public static string FOLDER_SESSION_RECORDS = "sessionRecords";
        public static string FOLDER_APP_INSIGHT = "ToSendToAppInsight";
        public static string FOLDER_IOT_HUB = "ToSendToIoTHub";

        // Minimum available storage in MB.
        public const int DefaultMinAvailableStorage = 500;

        /// <summary>
        /// Static method to create an instance (singleton)
        /// </summary>
        public static IFileSystem SharedInstance
        {
            get { return instance.Value; }
        }

        // Local storage folder structure
        public IFolder LocalStorage { get; } =
            new Folder(Environment.GetFolderPath(Environment.SpecialFolder.Personal), isAppFolder: false);

        /// <summary>
        /// The three queue folders are created once, when the singleton is first used; OpenIfExists
        /// keeps their existing contents.
        /// </summary>
        private FileSystem()
        {
            // Create Session Records directory (if it doesn't exist);
            LocalStorage.CreateFolder(FOLDER_SESSION_RECORDS, CollisionOption.OpenIfExists);
            // Create App Insight directory (if it doesn't exists)
            LocalStorage.CreateFolder(FOLDER_APP_INSIGHT, CollisionOption.OpenIfExists);
            // Crete IoT Hub directory (if it doesn't exists)
            LocalStorage.CreateFolder(FOLDER_IOT_HUB, CollisionOption.OpenIfExists);
        }

        // Available storage memory is low
        public bool IsStorageMemoryLow
        {
            get
            {
                // AvailableStorageSize is divided down to whole MB, so a remainder below 1 MB is
                // dropped; 524,287,999 bytes gives 499 MB, which is below the 500 default.
                long availableStorage = (ServiceUtil.Get<ISystemMonitor>().AvailableStorageSize) / 1024 / 1024;
                // The threshold set in the remote config wins; the 500 MB default applies only
                // when that value is null.
                return availableStorage < (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.MinAvailableStorage ?? DefaultMinAvailableStorage);
            }
        }

        /// <summary>
        /// Check whether the file exist or not
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool FileExists(string filePath)
        {
            return System.IO.File.Exists(filePath);
        }

        /// <summary>
        /// Return a file from its path
        /// </summary>
        /// <param name="path">The path of the file</param>
        /// <returns></returns>
        public IFile GetFileFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // Null or empty input throws, while a path that does not exist returns null.
                throw new FormatException("Null or emtpy *path* argument not allowed!");
            }
            if (System.IO.File.Exists(path))
            {
                return new File(path);
            }
            return null;
        }

        /// <summary>
        /// Return a folder from its path
        /// </summary>
        /// <param name="path">The path of the folder</param>
        /// <returns></returns>
        public IFolder GetFolderFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new FormatException("Null or empty *path* argument not allowed!");
            }
            if (Directory.Exists(path))
            {
                return new Folder(path);
            }
            return null;
        }

        /// <summary>
        /// Return the file URL of a path, so a web view can load a local file
        /// </summary>
        /// <param name="filePath">The path of the file</param>
        /// <returns></returns>
        public string GetUrlFromPath(string filePath)
        {
            return new Uri(Path.GetFullPath(filePath)).AbsoluteUri;
        }

        /// <summary>
        /// Load a JSON object from a text file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public T LoadJsonFromFile<T>(string path)
        {
            // path is relative to LocalStorage; ReadAllText failures such as a missing file are
            // thrown before the try.
            var jsonString = System.IO.File.ReadAllText(Path.Combine(LocalStorage.FullPath, path));
            // The content is first tried as a JSON object and then as an array, so T may be a
            // single object or a list. A file that is neither still throws from the array parse.
            try
            {
                var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(jsonString);
                return JsonConvert.DeserializeObject<T>(jsonObj.ToString());
            }
            catch (JsonException)
            {
                Log.Debug(LogEnum.P0040);
                var jsonObj = Newtonsoft.Json.Linq.JArray.Parse(jsonString);
                return JsonConvert.DeserializeObject<T>(jsonObj.ToString());
            }
        }

        /// <summary>
        /// Unzip a zip file from bytes
        /// </summary>
        /// <param name="fileData"></param>
        /// <param name="targetDirectory"></param>
        /// <returns></returns>
        public bool Unzip(byte[] fileData, string targetDirectory)
        {
            // Every failure, including a bad archive, a null fileData or an escaping entry, is
            // logged and returned as false rather than thrown.
            try
            {
                var completePath = Path.GetFullPath(Path.Combine(LocalStorage.FullPath, targetDirectory));
                // The trailing separator makes the prefix check stop at whole folder names;
                // without it, a target "data" would also accept "data2/file".
                string basePath = completePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? completePath
                    : completePath + Path.DirectorySeparatorChar;
                using (MemoryStream archiveStream = new MemoryStream(fileData))
                using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry file in archive.Entries)
                    {
                        // GetFullPath resolves ".." segments first, so an entry such as "../x" is
                        // checked at the place it would really be written.
                        string fileWritePath = Path.GetFullPath(Path.Combine(completePath, file.FullName));
                        // Any entry that escapes the target aborts the whole unzip and returns
                        // false, but files already written stay on disk.
                        if (!fileWritePath.StartsWith(basePath, StringComparison.Ordinal))
                        {
                            throw new IOException("Zip entry is outside the target directory: " + file.FullName);
                        }
                        FileInfo fi = new FileInfo(fileWritePath);
                        // Entries can list a file before its folder, so the parent folder is
                        // created for every entry.
                        fi.Directory.Create();
                        // Folder entries end in "/" and have an empty Name; they get only their
                        // folder and no file.
                        if (!file.FullName.EndsWith("/", StringComparison.Ordinal) || !string.IsNullOrEmpty(file.Name))
                        {
                            using (Stream writeStream = file.Open())
                            {
                                using (MemoryStream destStream = new MemoryStream())
                                {
                                    writeStream.CopyTo(destStream);
                                    System.IO.File.WriteAllBytes(fileWritePath, destStream.ToArray());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.P0095, ex, targetDirectory);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Write bytes to a file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="bytes"></param>
        public void WriteToFile(string filePath, byte[] bytes)
        {
            var file = new File(filePath);
            file.WriteAllBytes(bytes);
        }

        /// <summary>
        /// Write the given contents to the file at the given path.
        /// If the file doesn’t exist it will be created.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="contents"></param>
        public void WriteToFile(string filePath, IEnumerable<string> contents)
        {
            var file = new File(filePath);
            file.WriteAllLines(contents);
        }

        /// <summary>
        /// Write the given contents to the file at the given path.
        /// If the file doesn’t exist it will be created.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="contents"></param>
        public void WriteToFile(string filePath, string contents)
        {
            var file = new File(filePath);
            file.WriteAllText(contents);
        }

        /// <summary>
        /// Append lines to a file. Opens the file, appends the contents,
        /// then closes the file. If the file doesn’t exist it will be created.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="lines"></param>
        public void AppendToFile(string filePath, IEnumerable<string> lines)
        {
            System.IO.File.AppendAllLines(filePath, lines);
        }

        /// <summary>
        /// Write SR to a file.
        /// </summary>
        /// <param name="directoryFolder"></param>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        public string WriteSR(string directoryFolder, string fileName, byte[] data)
        {
            string filePath = "";

            // Writing to another folder is still allowed; it is only logged.
            if (!directoryFolder.Equals(FOLDER_SESSION_RECORDS))
            {
                Log.Info(LogEnum.P0215, directoryFolder);
            }

            // Empty or null data is only logged; the write below still runs, and with null data
            // its exception is not an IOException, so it reaches the caller.
            if (data == null || data.Length == 0)
            {
                Log.Error(LogEnum.P0096);
            }

            try
            {
                string path = Path.Combine(LocalStorage.FullPath, directoryFolder, fileName);

                System.IO.File.WriteAllBytes(path, data);

                Log.Verify(LogEnum.P0217, path);
                filePath = path;
            }
            catch (IOException ex)
            {
                Log.Verify(LogEnum.P0097);
                Log.Error(LogEnum.P0097, ex);
            }

            // An empty string means the write failed; on success the full path is returned.
            return filePath;
        }

        /// <summary>
        /// Write Log to a file.
        /// </summary>
        /// <param name="data"></param>
        public string WriteLog(string directoryFolder, string fileName, string data)
        {
            string filePath = "";

            if (!directoryFolder.Equals(FOLDER_APP_INSIGHT) && !directoryFolder.Equals(FOLDER_IOT_HUB))
            {
                Log.Info(LogEnum.P0215, directoryFolder);
            }

            string path = Path.Combine(LocalStorage.FullPath, directoryFolder, fileName);

            // App Insights logs are appended to a growing file, while files in every other folder
            // are overwritten on each call.
            bool append = directoryFolder.Equals(FOLDER_APP_INSIGHT);

            // Opening the writer sits outside the try, so a missing folder or bad path throws to
            // the caller instead of returning "".
            using (StreamWriter file = new StreamWriter(path, append))
            {
                try
                {
                    file.WriteLine(data);
                    filePath = path;
                }
                catch (Exception ex)
                {
                    Log.Verify(LogEnum.C0496, ex.Message);
                }
            }
            return filePath;
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="filePath"></param>
        public void DeleteFile(string filePath)
        {
            // A missing file is silently ignored.
            var file = GetFileFromPath(filePath);
            if (file != null)
            {
                Log.Debug(LogEnum.P0193, Directory.GetParent(file.FullPath).Name + "/" + file.Name);
                file.Delete();
            }
        }
    }
}
