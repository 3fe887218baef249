using System;
using System.IO;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.Json;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using Newtonsoft.Json;

namespace Cytebex.Services.Platform.Data
{
    /// <summary>
    /// Base of the persistent DAOs. One object of T is kept as JSON in a file named Key in the
    /// app's data folder, encrypted with the platform key, and read back when the DAO is built;
    /// IFileSystem and ISecurity must be registered before that.
    /// </summary>
    public abstract class Properties<T> : IPersistantDAO where T : class, new()
    {
        #region Member Variables

        /// <summary>
        /// One platform key serves every DAO file.
        /// </summary>
        private const string KeyAlias = "AliasProperties";

        private readonly object saveLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// A missing or unreadable file gives a new T.
        /// </summary>
        protected Properties()
        {
            NewObject = Load() ?? new T();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The name the object is stored under; each DAO has its own.
        /// </summary>
        public abstract string Key { get; }

        /// <summary>
        /// The stored object. Changes to it are kept only once Save or SaveAsync runs.
        /// </summary>
        public T NewObject { get; }

        private string FilePath => Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, Key);

        #endregion

        #region IPersistantDAO

        /// <summary>
        /// Writes the whole object. A failure is logged, not thrown; the file keeps its last
        /// saved content.
        /// </summary>
        public void Save()
        {
            lock (saveLock)
            {
                try
                {
                    var json = JsonConvert.SerializeObject(NewObject);
                    var encrypted = ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Platform, KeyAlias, json.Utf8Encode());
                    ServiceUtil.Get<IFileSystem>().WriteToFile(FilePath, encrypted.EncryptedBytes);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.LE_SAVE_LOCAL_STORAGE_BLOB_FAILED, e, args: Key);
                }
            }
        }

        public Task SaveAsync()
        {
            return Task.Run(Save);
        }

        /// <summary>
        /// Writes the object as it stands, so the upgraded app reads it on its first start.
        /// </summary>
        public void PrepareForUpgrade()
        {
            Save();
        }

        #endregion

        #region Private Methods

        private T Load()
        {
            var file = ServiceUtil.Get<IFileSystem>().GetFileFromPath(FilePath);
            if (file == null)
            {
                return null;
            }

            try
            {
                using (var stream = file.Open(FileAccess.Read))
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    var json = ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Platform, KeyAlias, memoryStream.ToArray()).Utf8Decode();
                    return JsonConvert.DeserializeObject<T>(json, Serialization.TolerantJsonSerializerSettings);
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.LE_LOAD_LOCAL_STORAGE_BLOB_FAILED, e, args: Key);
                return null;
            }
        }

        #endregion
    }
}
