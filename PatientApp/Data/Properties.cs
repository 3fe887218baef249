using System;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.Json;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using Newtonsoft.Json;
using PatientApp.Data.Storage;

namespace PatientApp.Data
{
    /// <summary>
    /// Base of the persistent DAOs. One object of T is kept as JSON under Key in FileStorage,
    /// encrypted with the platform key, and read back when the DAO is built; ISecurity must be
    /// registered and FileStorage loaded before that.
    /// </summary>
    public abstract class Properties<T> : IPersistantDAO where T : class, new()
    {
        #region Member Variables

        /// <summary>
        /// One platform key serves every DAO's entry.
        /// </summary>
        private const string KeyAlias = "AliasProperties";

        private readonly object saveLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// A missing or unreadable entry gives a new T.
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

        #endregion

        #region IPersistantDAO

        /// <summary>
        /// Writes the whole object. A failure is logged, not thrown; the store's file keeps its
        /// last saved content.
        /// </summary>
        public void Save()
        {
            lock (saveLock)
            {
                try
                {
                    FileStorage.SharedInstance[Key] = Encrypted();
                    FileStorage.SharedInstance.Save();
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
        /// Stages the object as it stands for FileStorage.MigrateOnUpgrade, so the upgraded app
        /// reads it on its first start.
        /// </summary>
        public void PrepareForUpgrade()
        {
            FileStorage.SharedInstance.PrepareForUpgrade(Key, Encrypted());
        }

        #endregion

        #region Private Methods

        private string Encrypted()
        {
            var json = JsonConvert.SerializeObject(NewObject);
            return ServiceUtil.Get<ISecurity>().AesEncrypt(KeyStorage.Platform, KeyAlias, json.Utf8Encode()).EncryptedBytes.Base64Encode();
        }

        private T Load()
        {
            var stored = FileStorage.SharedInstance[Key];
            if (stored == null)
            {
                return null;
            }

            try
            {
                var json = ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Platform, KeyAlias, stored.Base64Decode()).Utf8Decode();
                return JsonConvert.DeserializeObject<T>(json, Serialization.TolerantJsonSerializerSettings);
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
