/*
 * Provides one shared file-system service rooted at a local storage folder. Construction creates
 * the pending session-record, log and app-life-event folders there. The JSON-load, unzip,
 * session-record and log helpers resolve their relative paths against that root; the remaining
 * members use paths exactly as given. Failures are handled per method: unzip returns false after
 * logging, session-record, log and GZip writes return an empty string, lookups return null for
 * missing items, and others let exceptions propagate. The low-storage check compares the system
 * monitor's free space with a remotely configured minimum.
 */
namespace Cytebex.Platform.File
{
    using Cytebex.Platform.Common.ServiceLocator;
    using Cytebex.Platform.Data;
    using Cytebex.Platform.Logging;
    using Cytebex.Platform.SystemMonitor;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Text;

    /// <inheritdoc />
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// Built lazily on first access; every caller gets the same published instance.
        /// </summary>
        public static IFileSystem SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Root is the Documents path with "/Documents" removed, i.e. its parent where the path
        /// ends that way. Replace removes every occurrence, and a path without that segment is used
        /// unchanged.
        /// </summary>
        public IFolder LocalStorage { get; } = new Folder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).Replace("/Documents", string.Empty, StringComparison.InvariantCulture), false);

        private FileSystem()
        {
            // Creates the three pending folders under the root, which LocalStorage already holds
            // because property initializers run before the constructor body.
            LocalStorage.CreateFolder(SessionRecordsFolderName, CollisionOption.OpenIfExists);
            LocalStorage.CreateFolder(LogsFolderName, CollisionOption.OpenIfExists);
            LocalStorage.CreateFolder(AppLifeEventsFolderName, CollisionOption.OpenIfExists);
        }

        public bool IsStorageMemoryLow
        {
            get
            {
                ISystemMonitor systemMonitor = ServiceUtil.Get<ISystemMonitor>();
                // Two integer divisions by 1024 truncate. For example, 524,287,999 gives 511,999
                // and then 499, which is under the default 500.
                long availableStorage = systemMonitor.AvailableStorageSize / 1024 / 1024;
                // The remote config may leave the minimum null, and then the 500 default applies.
                // The comparison is strict, so free space exactly equal to the minimum does not
                // count as low.
                long minAvailableStorage = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.MinAvailableStorage ?? DefaultMinAvailableStorage;
                return availableStorage < minAvailableStorage;
            }
        }


        /// <inheritdoc />
        public bool FileExists(string filePath)
        {
            return System.IO.File.Exists(filePath);
        }

        /// <inheritdoc />
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public IFile GetFileFromPath(string path)
        {
            // A null or empty path throws FormatException.
            if (string.IsNullOrEmpty(path))
            {
                throw new FormatException("Null or emtpy *path* argument not allowed!");
            }

            // A missing file yields null rather than an exception, which DeleteFile relies on to
            // skip absent files.
            return System.IO.File.Exists(path) ? new File(path) : null;
        }

        public IFolder GetFolderFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new FormatException("Null or empty *path* argument not allowed!");
            }

            // A missing folder yields null, as with files.
            return Directory.Exists(path) ? new Folder(path) : null;
        }

        /// <inheritdoc />
        public T LoadJsonFromFile<T>(string path)
        {
            // The path is taken relative to the storage root; read errors are not caught here.
            string text = System.IO.File.ReadAllText(System.IO.Path.Combine(LocalStorage.FullPath, path));
            try
            {
                // Parses first as a JSON object. Text whose root is an array makes JObject.Parse
                // throw a JsonReaderException, caught below. The parsed token is re-serialized and
                // then deserialized into T.
                return JsonConvert.DeserializeObject<T>(JObject.Parse(text).ToString());
            }
            catch (JsonException)
            {
                Log.Debug(LogEnum.P0040, null, "LoadJsonFromFile", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 95, Array.Empty<object>());
                // Second attempt as an array; if the text is neither, this exception reaches the
                // caller.
                return JsonConvert.DeserializeObject<T>(JArray.Parse(text).ToString());
            }
        }

        /// <inheritdoc />
        public bool Unzip(byte[] fileData, string targetDirectory)
        {
            try
            {
                // Resolves the target to an absolute path under the storage root.
                string folderPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(LocalStorage.FullPath, targetDirectory));
                if (!folderPath.EndsWith(System.IO.Path.DirectorySeparatorChar))
                {
                    // The trailing separator makes the prefix check below exact. Without it, a
                    // target of "data" would also accept an entry resolving into "data2".
                    folderPath += System.IO.Path.DirectorySeparatorChar;
                }

                using (MemoryStream stream = new MemoryStream(fileData))
                {
                    using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folderPath, entry.FullName));
                            // Each entry is resolved to an absolute path and must lie inside the
                            // target folder. An entry such as "../x" resolves outside, throws, is
                            // logged below and makes the method return false. Entries extracted
                            // before it stay on disk.
                            if (!path.StartsWith(folderPath, StringComparison.Ordinal))
                            {
                                throw new InvalidDataException("Zip entry is outside of the target directory: " + entry.FullName);
                            }

                            // Create the directory if it doesn't exist
                            FileInfo fileInfo = new FileInfo(path);

                            // Always create the file (including any path), even for empty files
                            fileInfo.Directory.Create();

                            // Writing is skipped only for directory entries, whose full name ends
                            // in "/" and whose name is empty; their folder was created above.
                            // Files, including empty ones, are written and replace any existing
                            // file.
                            if (!entry.FullName.EndsWith("/", StringComparison.Ordinal) || !string.IsNullOrEmpty(entry.Name))
                            {
                                using (System.IO.Stream entryStream = entry.Open())
                                {
                                    using (MemoryStream decompressedData = new MemoryStream())
                                    {
                                        // The whole entry is buffered in memory and then written
                                        // in one call.
                                        entryStream.CopyTo(decompressedData);
                                        System.IO.File.WriteAllBytes(path, decompressedData.ToArray());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure, such as a rejected entry or an unreadable archive, is logged with
                // the target directory and reported as false.
                Log.Error(LogEnum.P0095, null, "Unzip", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 129, new object[]
                {
                    targetDirectory,
                    exc.Message,
                    exc.StackTrace
                });
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public void WriteToFile(string filePath, byte[] bytes)
        {
            // The three writers delegate to the File wrapper with the path as given; it is not
            // combined with the storage root.
            File fileObj = new File(filePath);
            fileObj.WriteAllBytes(bytes);
        }

        /// <inheritdoc />
        public void WriteToFile(string filePath, IEnumerable<string> contents)
        {
            File fileObj = new File(filePath);
            fileObj.WriteAllLines(contents);
        }

        /// <inheritdoc />
        public void WriteToFile(string filePath, string contents)
        {
            File fileObj = new File(filePath);
            fileObj.WriteAllText(contents);
        }

        /// <inheritdoc />
        public void AppendToFile(string filePath, IEnumerable<string> lines)
        {
            // AppendAllLines creates the file if it is missing and writes each line followed by a
            // newline; the path is not resolved against the root.
            System.IO.File.AppendAllLines(filePath, lines);
        }

        /// <inheritdoc />
        public string WriteSR(string directoryFolder, string fileName, byte[] data)
        {
            // Stays empty unless the write succeeds, so callers detect failure by an empty return.
            string storedFilePath = "";
            // A folder other than the session-records folder is only logged; the write still goes
            // into it.
            if (!directoryFolder.Equals(SessionRecordsFolderName))
            {
                Log.Info(LogEnum.P0215, null, "WriteSR", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 165, new object[]
                {
                    directoryFolder
                });
            }

            if (data == null || data.Length == 0)
            {
                Log.Error(LogEnum.P0096, null, "WriteSR", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 170, Array.Empty<object>());
            }

            try
            {
                // Target is root/folder/fileName, and an existing file there is replaced.
                string filePath = System.IO.Path.Combine(LocalStorage.FullPath, directoryFolder, fileName);
                System.IO.File.WriteAllBytes(filePath, data);
                Log.Verify(LogEnum.P0217, null, "WriteSR", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 178, new object[]
                {
                    filePath
                });
                storedFilePath = filePath;
            }
            catch (IOException ioException)
            {
                // Only IOException is caught; it is logged and the empty string is returned.
                Log.Error(LogEnum.P0097, null, "WriteSR", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 183, new object[]
                {
                    ioException.Message, ioException.StackTrace
                });
            }

            return storedFilePath;
        }

        /// <inheritdoc />
        public string WriteLog(string directoryFolder, string fileName, string data)
        {
            // Empty unless the line is written, matching WriteSR's failure signal.
            string storedFilePath = "";
            // Log and app-life-event folders are expected; any other folder is logged and still
            // written.
            if (!(directoryFolder.Equals(LogsFolderName) || directoryFolder.Equals(AppLifeEventsFolderName)))
            {
                Log.Info(LogEnum.P0215, null, "WriteLog", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 195, new object[]
                {
                    directoryFolder
                });
            }

            string directoryPath = LocalStorage.FullPath;
            string filePath = System.IO.Path.Combine(LocalStorage.FullPath, directoryFolder, fileName);

            // Files in the logs folder are appended to, so repeated calls accumulate lines. Files
            // in any other folder are overwritten on each call. The writer is opened outside the
            // try, so a failure to open the file propagates to the caller.
            using (StreamWriter outputFile = new StreamWriter(filePath, directoryFolder.Equals(LogsFolderName) ? true : false))
            {
                try
                {
                    // WriteLine adds a newline after the data.
                    outputFile.WriteLine(data);
                    storedFilePath = filePath;
                }
                catch (Exception exception)
                {
                    // A failed write is logged and the empty path is returned.
                    Log.Verify(LogEnum.C0496, null, "WriteLog", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 211, new object[]
                    {
                        exception.Message
                    });
                }
            }

            return storedFilePath;
        }

        /// <inheritdoc />
        public void DeleteFile(string filePath)
        {
            // A null or empty path throws via GetFileFromPath; a missing file is silently ignored.
            IFile file = GetFileFromPath(filePath);
            if (file != null)
            {
                // Logs only the parent folder name and file name, e.g. "pendingLogs/a.txt".
                Log.Debug(LogEnum.P0193, null, "DeleteFile", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 227, new object[]
                {
                    Directory.GetParent(file.FullPath).Name + @"/" + file.Name
                });
                file.Delete();
            }
        }
        /// <inheritdoc />
        public string UnzipUsingGZip(byte[] data)
        {
            // Stays empty after a caught IOException, so an empty result means either failure or
            // empty content.
            string text = string.Empty;
            try
            {
                using (MemoryStream compressedStream = new MemoryStream(data))
                {
                    using (GZipStream decompressed = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        using (MemoryStream decompresseddata = new MemoryStream())
                        {
                            decompressed.CopyTo(decompresseddata);
                            // Decompressed bytes are decoded as UTF-8 text.
                            text = Encoding.UTF8.GetString(decompresseddata.ToArray());
                        }
                    }
                }
            }
            catch (IOException exc)
            {
                // Logs the whole compressed input as Base64 along with the error.
                Log.Error(LogEnum.P0095, null, "UnzipUsingGZip", @"C:\Users\devuser\Documents\GitHub\pa_x\platform\FileSystem\FileSystem.shared.cs", 247, new object[]
                {
                    Convert.ToBase64String(data),
                    exc.Message,
                    exc.StackTrace
                });
            }

            return text;
        }

        public byte[] ReadAllBytes(string fileName)
        {
            // Unlike LoadJsonFromFile, the name is not combined with the storage root, so callers
            // pass a full or working-directory-relative path.
            return System.IO.File.ReadAllBytes(fileName);
        }


        /// <summary>
        /// The factory runs only after every static initializer here has run, so the folder names
        /// the constructor uses are already assigned.
        /// </summary>
        private static Lazy<IFileSystem> instance = new Lazy<IFileSystem>(() => new FileSystem(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Folder names are relative to the storage root; the constructor creates them, and WriteSR
        /// and WriteLog compare against them.
        /// </summary>
        public static string SessionRecordsFolderName = "pendingSessionRecords";

        public static string LogsFolderName = "pendingLogs";

        public static string AppLifeEventsFolderName = "pendingAppLifeEvents";

        /// <summary>
        /// Used by IsStorageMemoryLow when the remote config gives no minimum.
        /// </summary>
        public const int DefaultMinAvailableStorage = 500; // In MB
    }
}
