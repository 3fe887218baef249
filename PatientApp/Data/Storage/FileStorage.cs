/*
 * Keeps the app's string key-value store in memory and persists it as a binary file, with temp and
 * backup copies. Load runs first: on iOS it may move files out of a legacy folder, then it reads
 * the primary, temp or backup file in that order and starts empty if none parses. The indexer
 * reads and writes the loaded dictionary, and Save writes it through the temp file before
 * replacing the primary. The upgrade path builds a separate dictionary with PrepareForUpgrade, and
 * MigrateOnUpgrade saves it and swaps it in. InitLog and MigrationLog collect progress text as
 * these steps run.
 */
using PatientApp.Utilities.Xamarin.Essentials.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using Cytebex.Services.Platform.Logging;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace PatientApp.Data.Storage
{
    public class FileStorage
    {
        private static XamarinFileSystem xamarinFileSystem = new XamarinFileSystem();
        /// <summary>
        /// PublicationOnly lets racing threads each run the private constructor, but only one
        /// instance is published to SharedInstance. The constructor does nothing, so any extra
        /// instances are simply dropped.
        /// </summary>
        static System.Lazy<FileStorage> instance = new System.Lazy<FileStorage>(() => new FileStorage(),
        System.Threading.LazyThreadSafetyMode.PublicationOnly);

        private const string StorageDirectoryName = ".store";
        private const string PrimaryFileName = "storage.dat";
        private const string TempFileName = "storage.tmp";
        private const string BackupFileName = "storage.backup";
        private const string UpgradeFileName = "storage.upgdat";
        private const string UpgradeTempFileName = "storage.upgtmp";

        /// <summary>
        /// This folder sits under the Xamarin.Essentials app data directory, and Load checks it on
        /// iOS. If it exists, its files are moved into StorageDirectoryPath.
        /// </summary>
        private static readonly string iOSLegacyStoragePath = Path.Combine(xamarinFileSystem.AppDataDirectory, StorageDirectoryName);

        private static readonly string documentDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// These five paths are not readonly because a failed relocation repoints all of them into
        /// the legacy folder for the rest of the process. StorageDirectoryPath below does not move
        /// with them.
        /// </summary>
        private static string primaryfilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, PrimaryFileName);
        private static string tempFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, TempFileName);
        private static string backupFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, BackupFileName);
        private static string upgradeFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, UpgradeFileName);
        private static string upgradeTempFilePath = Path.Combine(documentDirectoryPath, StorageDirectoryName, UpgradeTempFileName);

        public static readonly string StorageDirectoryPath = Path.Combine(documentDirectoryPath, StorageDirectoryName);

        /// <summary>
        /// Null until Load assigns it, and the getter throws while it is null. upgradeProperties
        /// exists only between PrepareForUpgrade and the end of MigrateOnUpgrade.
        /// </summary>
        private Dictionary<string, string> properties;
        private Dictionary<string, string> upgradeProperties;

        public static FileStorage SharedInstance
        {
            get { return instance.Value; }
        }

        private FileStorage()
        {
            
        }

        /// <summary>
        /// A missing key reads as null, so callers cannot tell it apart from a stored null. Storing
        /// null keeps the key in memory, but Save skips that pair, so it is gone after the next
        /// Load.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (properties == null)
                {
                    throw new InvalidOperationException("Cannot access stored data before it has been loaded");
                }

                string value;
                // Save and MigrateOnUpgrade take the same lock on this, so a read never sees the
                // dictionary in the middle of a write or a swap.
                lock (this)
                {
                    if (!properties.TryGetValue(key, out value))
                    {
                        return null;
                    }
                }

                return value;
            }
            set
            {
                // do not allow read while modifying
                lock (this)
                {
                    // The setter has no load check. Before Load the dictionary is null, and this
                    // line throws NullReferenceException.
                    properties[key] = value;
                }
            }
        }


        public string InitLog { get; private set; }

        public string MigrationLog { get; private set; }

        /// <summary>
        /// Must run before the indexer is used. Each later source is tried only if the earlier one
        /// is missing or fails to parse. So if a crash during Save leaves a bad primary, Load falls
        /// back to the temp file and then to the backup.
        /// </summary>
        public void Load(bool iOS)
        {
            if (iOS)
            {
                if (Directory.Exists(iOSLegacyStoragePath))
                {
                    RelocateLocalStorage();
                }
            }

            var s = DateTimeOffset.UtcNow;

            Dictionary<string, string> loadedProperties = null;

            InitLog += "Loading local db > ";

            if (File.Exists(primaryfilePath))
            {
                loadedProperties = LoadFromFile(primaryfilePath);

                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the primary file";
                }
            }

            if (loadedProperties == null && File.Exists(tempFilePath))
            {
                loadedProperties = LoadFromFile(tempFilePath);

                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the temp file";
                }
            }

            if (loadedProperties == null && File.Exists(backupFilePath))
            {
                loadedProperties = LoadFromFile(backupFilePath);

                if (loadedProperties != null)
                {
                    InitLog += "Loaded local db from the backup file";
                }
            }

            if (loadedProperties == null)
            {
                // no file found or failed to load
                //  create new storage location
                var fileInfo = new FileInfo(primaryfilePath);
                // Creates the storage folder so that the first Save can write its temp file.
                fileInfo.Directory.Create();

                loadedProperties = new Dictionary<string, string>();
                InitLog += "Failed to load local db, started a new file";
            }

            InitLog += $" in {DateTimeOffset.UtcNow.Subtract(s).TotalMilliseconds} ms";

            // Replaces the whole dictionary, so calling Load a second time discards unsaved
            // changes.
            properties = loadedProperties;
        }

        /// <summary>
        /// Writes the temp file first, then copies the current target to the backup, then copies
        /// the temp over the target, so the target is never left half written. Both flows back up
        /// to the same backup file. Any exception is logged and the method returns false; if the
        /// temp write failed, the target is untouched.
        /// </summary>
        public bool Save(bool isUpgradeFlow = false)
        {
            string optFilePath;
            string optTempFilePath;
            Dictionary<string, string> optProperties;

            if (isUpgradeFlow)
            {
                optFilePath = upgradeFilePath;
                optTempFilePath = upgradeTempFilePath;
                optProperties = upgradeProperties;
            }
            else
            {
                optFilePath = primaryfilePath;
                optTempFilePath = tempFilePath;
                optProperties = properties;
            }

            lock (this)
            {
                try
                {
                    // Cannot directly write key-value pairs directly because dictionary does not guarantee similar result on foreach invocation

                    using (var fileStream = new FileStream(optTempFilePath, FileMode.Create))
                    {
                        using (var bw = new BinaryWriter(fileStream, Encoding.UTF8))
                        {
                            // Format: a 4-byte entry count, then each key and value as a
                            // length-prefixed UTF-8 string. The count leaves out pairs with a null
                            // side, matching what the loop writes, so LoadFromFile reads exactly
                            // that many pairs. For example, {a:1, b:null} writes count 1, then
                            // only a and 1.
                            bw.Write(optProperties.Count(p => p.Key != null && p.Value != null));

                            foreach (var pair in optProperties)
                            {
                                if (pair.Key != null && pair.Value != null)
                                {
                                    bw.Write(pair.Key);
                                    bw.Write(pair.Value);
                                }
                                else if (pair.Key == null)
                                {
                                    Log.Error(LogEnum.LE_LOCAL_STORAGE_BLOB_VALUE_NULL_ON_PERSIST, null, pair.Value);
                                }
                                else if (pair.Value == null)
                                {
                                    Log.Error(LogEnum.LE_LOCAL_STORAGE_BLOB_KEY_NULL_ON_PERSIST, null, pair.Key);
                                }
                            }

                            bw.Flush();
                            bw.Close();
                        }
                    }

                    // On the very first save there is no target yet, so no backup is made.
                    if (File.Exists(optFilePath))
                    {
                        File.Copy(optFilePath, backupFilePath, true);
                    }

                    File.Copy(optTempFilePath, optFilePath, true);

                    return true;
                }
                catch (Exception e)
                {
                    // Don't crash the app
                    Log.Error(LogEnum.LE_SAVE_LOCAL_STORAGE_BLOB_FAILED, e);
                }
            }

            return false;
        }

        /// <summary>
        /// Entries go into a separate dictionary that neither the indexer nor a normal Save can
        /// see. A repeated key keeps its last value. Each call adds the same text to MigrationLog
        /// again.
        /// </summary>
        public void PrepareForUpgrade(string key, string val)
        {
            MigrationLog += "Preparing to migrate db > ";

            if (upgradeProperties == null)
            {
                upgradeProperties = new Dictionary<string, string>();
            }

            upgradeProperties[key] = val;
        }

        /// <summary>
        /// Saves the upgrade dictionary to the upgrade file, replaces the primary file with it, and
        /// makes it the live dictionary. Keys not added through PrepareForUpgrade are dropped. For
        /// example, preparing a=1 and b=2 leaves a primary with two entries, and this["a"] returns
        /// 1. Save takes the same lock again, which Monitor allows on the same thread.
        /// </summary>
        public bool MigrateOnUpgrade()
        {
            var result = false;

            lock (this)
            {
                MigrationLog += "Performing db migration > ";

                try
                {
                    var fileInfo = new FileInfo(upgradeFilePath);
                    fileInfo.Directory.Create();

                    result = Save(true);

                    if (result)
                    {
                        // The primary is deleted first because the Copy that follows does not
                        // overwrite.
                        File.Delete(primaryfilePath);
                        File.Copy(upgradeFilePath, primaryfilePath);
                        properties = upgradeProperties;

                        MigrationLog += "Migration completed successfully";
                    }
                    else
                    {
                        MigrationLog += "Migration failed";
                    }
                }
                catch (Exception e)
                {
                    MigrationLog += "Exception encountered while migrating db: " + e;
                }
            }

            // Cleared whether migration succeeded or failed, so after a failure PrepareForUpgrade
            // must be called again for every key.
            upgradeProperties = null;

            return result;
        }

       /// <summary>
       /// Copies every legacy file into the new folder, creating it if needed, and overwrites
       /// same-named files. Success needs every copy to succeed, and only then is the legacy folder
       /// deleted. If any copy fails or nothing copied, including an empty legacy folder, all paths
       /// switch to the legacy folder.
       /// </summary>
       private bool RelocateLocalStorage()
        {
            InitLog += "Relocating local storage > ";
            var storageDirectory = new DirectoryInfo(iOSLegacyStoragePath);
            var files = storageDirectory.GetFiles();
            var result = false;

             // Stops at the first failed copy. Files already copied stay in the new folder, but
             // the paths still switch to the legacy one.
             foreach (var file in files)
            {
                var newFilePath = Path.Combine(StorageDirectoryPath, file.Name);

                try
                {
                    Directory.CreateDirectory(StorageDirectoryPath);
                    file.CopyTo(newFilePath, true);
                    result = true;
                }
                catch (Exception e)
                {
                    InitLog += "Failed to copy " + file.Name + " due to " + e.Message + " > ";
                    result = false;
                    break;
                }
            }

            if (result)
            {
                InitLog += "Files relocated successfully > ";
            }
            else
            {
                InitLog += "Relocation failed > ";

                primaryfilePath = Path.Combine(iOSLegacyStoragePath, PrimaryFileName);
                tempFilePath = Path.Combine(iOSLegacyStoragePath, TempFileName);
                backupFilePath = Path.Combine(iOSLegacyStoragePath, BackupFileName);
                upgradeFilePath = Path.Combine(iOSLegacyStoragePath, UpgradeFileName);
                upgradeTempFilePath = Path.Combine(iOSLegacyStoragePath, UpgradeTempFileName);

                return false;
            }

            // A failure to delete the legacy folder is only logged. Relocation still counts as
            // successful and the new paths stay in use.
            try
            {
                storageDirectory.Delete(true);
                InitLog += "Legacy directory deleted > ";
            }
            catch (Exception e)
            {
                InitLog += "Failed to delete legacy directory (" + e.Message + ") > ";
            }

            return true;
        }

        private Dictionary<string, string> LoadFromFile(string path)
        {
            var loadedProperties = new Dictionary<string, string>();

            try
            {
                // OpenOrCreate would create an empty file, but Load calls this only after
                // File.Exists. An empty file returns null either way.
                using (var fileStream = new FileStream(path, FileMode.OpenOrCreate))
                {
                    using (var br = new BinaryReader(fileStream, Encoding.UTF8))
                    {
                        // Can't just write the dictionary directly because the data won't be validated on read back in for KeyValuePairs in which one value is null 

                        if (fileStream.Length > 0)
                        {
                            var numProperties = br.ReadInt32();
                            InitLog += $"Loading {numProperties} entries > ";

                            for (int i = 0; i < numProperties; i++)
                            {
                                var key = br.ReadString();
                                var val = br.ReadString();
                                // A duplicate key, a truncated file or any other read error
                                // throws, is caught below, and makes the method return null, so
                                // Load moves on to the next file. The entry count already logged
                                // may then be larger than what was actually read.
                                loadedProperties.Add(key, val);
                            }
                        }
                        else
                        {
                            InitLog += "Error: File is empty [" + Path.GetFileName(path) + "] > ";
                            return null;
                        }
                    }
                }

                return loadedProperties;
            }
            catch (Exception e)
            {
                InitLog += "Exception reading dictionary from file: " + e + " > ";
            }

            return null;
        }
    }

}
