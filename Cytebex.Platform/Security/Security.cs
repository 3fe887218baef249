/*
 * Provides the core of the Security class: its shared locks, access to the security DAO for keys
 * and certificates, and AES-GCM through the Android Keystore for KeyStorage.Platform. The
 * constructor loads the Android key store, so the key store is ready before any Platform encrypt
 * or decrypt call. Platform encryption writes a 12-byte IV followed by the cipher output, and
 * platform decryption reads back exactly that layout. SharedInstance creates a single published
 * instance on first use.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Data;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Security.Data;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Microsoft.Maui.Storage;
using System.Linq;
using Android.Security.Keystore;
using Java.Security;
using Java.Security.Spec;
using System.IO;
using Java.Util;
using Javax.Crypto;
using Javax.Crypto.Spec;
using LogEnum = Cytebex.Platform.Logging.LogEnum;
using CipherMode = Javax.Crypto.CipherMode;
using System.Threading;

namespace Cytebex.Platform.Security
{
    public partial class Security : ISecurity
    {
        /// <summary>
        /// Held by RetrieveFromDaoOrGenerateAesKey and RetrieveFromEssentialsOrGenerateAesKey so
        /// that two callers asking for a missing alias do not both generate and save different
        /// keys.
        /// </summary>
        private readonly object aesLock = new object();
        private readonly object ecLock = new object();
        /// <summary>
        /// Appended to an alias to name the two DAO entries of an EC key pair, for example "device"
        /// becomes "device#Public" and "device#Private". If these values change, entries stored
        /// under the old names are no longer found and a new pair is generated.
        /// </summary>
        public const string PublicKeySuffix = "#Public"; 
        public const string PrivateKeySuffix = "#Private";

        private const string AndroidKeyStore = "AndroidKeyStore";
        /// <summary>
        /// Assigned in PlatformInit during construction and read by
        /// AndroidRetrieveAesKeyFromKeyStore and AndroidStoreAesKeyInKeyStore.
        /// </summary>
        private KeyStore androidKeyStore;

        public Security() => PlatformInit();

        /// <summary>
        /// Get certificate PEM string for provided certificate alias
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public string RetrieveCertificate(string alias)
        {
            return RetrieveCertificateFromDAO(alias);
        }

        /// <summary>
        /// Save a certificate
        /// </summary>
        /// <param name="alias"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public void SaveCertificate(string alias, string certificate)
        {
            SaveCertificateInDAO(alias, certificate);
        }

        /// <summary>
        /// Return stored key for provided key alias
        /// </summary>
        /// <param name="alias"></param>
        /// <returns></returns>
        public string RetrieveKey(string alias)
        {
            return RetrieveKeyFromDAO(alias);
        }

        /// <summary>
        /// Computes the SHA-256 hash
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public byte[] ComputeSHA256Hash(byte[] bytes)
        {
            // Always returns 32 bytes for any input, including an empty array.
            SHA256Managed sha256Managed = new SHA256Managed();
            byte[] hashBytes = sha256Managed.ComputeHash(bytes);
            return hashBytes;
        }

        private string RetrieveKeyFromDAO(string alias)
        {
            // Each DAO helper resolves the DAO from Repository on every call instead of caching
            // it.
            ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();
            return securityDAO.SecurityData.GetKey(alias);
        }

        private void SaveKeyInDAO(string alias, string key)
        {
            ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();
            securityDAO.SecurityData.AddKey(alias, key);
            // Save follows AddKey so the new entry is persisted before the call returns, which
            // matters for generated AES keys that later decrypts depend on.
            securityDAO.Save();
        }

        private string RetrieveCertificateFromDAO(string alias)
        {
            ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();
            return securityDAO.SecurityData.GetCertificate(alias);
        }

        private void SaveCertificateInDAO(string alias, string certificate)
        {
            ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();
            securityDAO.SecurityData.AddCertificate(alias, certificate);
            securityDAO.Save();
        }

        private void PlatformInit()
        {
            androidKeyStore = KeyStore.GetInstance(AndroidKeyStore);
            // The Android key store takes no input stream, so Load(null) only initialises it.
            androidKeyStore.Load(null);
        }

        private EncryptionResult AesEncryptPlatformStoredKey(byte[] data, string alias)
        {
            // On the first encrypt for an alias, a keystore key is created for it.
            ISecretKey key = AndroidRetrieveOrGenerateAesKey(alias);

            // Generate IV for each encrypt call
            byte[] iv = AndroidGenerateIV(12);

            // AndroidGetCipher sets the GCM tag length to iv.Length * 8, which is 96 bits for this
            // 12-byte IV. Decrypt gets the same tag length only because it also reads a 12-byte
            // IV.
            Cipher cipher = AndroidGetCipher(CipherMode.EncryptMode, key, iv);

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                // Save iv at the start of the encrypted data
                writer.Write(iv);

                // Do final write encrypted data
                byte[] encryptedData = cipher.DoFinal(data);
                // The output is the IV followed by the ciphertext with its tag. For a 20-byte
                // message this is 12 + 20 + 12 = 44 bytes.
                writer.Write(encryptedData);

                return new EncryptionResult(ms.ToArray());
            }
        }

        private byte[] AesDecryptPlatformStoredKey(byte[] encryptedData, string alias)
        {
            // Unlike encryption, this path never creates a key. For an unknown alias the key is
            // null.
            ISecretKey key = AndroidRetrieveAesKeyFromKeyStore(alias);

            using (MemoryStream ms = new MemoryStream(encryptedData))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // Read iv from the start of the encryptedData
                byte[] iv = reader.ReadBytes(12);

                // Everything after the 12-byte IV goes to DoFinal, which checks the GCM tag before
                // returning plaintext.
                Cipher cipher = AndroidGetCipher(CipherMode.DecryptMode, key, iv);

                // Do final read of remaining data
                return cipher.DoFinal(reader.ReadBytes((encryptedData.Length - iv.Length)));
            }
        }

        private ISecretKey AndroidRetrieveOrGenerateAesKey(string alias)
        {
            ISecretKey key = AndroidRetrieveAesKeyFromKeyStore(alias);

            if (key is null)
            {
                AndroidGenerateAesKey(alias);
                // The key is re-read from the store, so both paths return the stored keystore
                // entry rather than the generator's return value.
                key = AndroidRetrieveAesKeyFromKeyStore(alias);
            }

            return key;
        }

        private ISecretKey AndroidGenerateAesKey(string alias)
        {
            KeyGenerator keyGenerator = KeyGenerator.GetInstance("AES", AndroidKeyStore);
            // SetRandomizedEncryptionRequired(false) lets encryption use the IV supplied by
            // AesEncryptPlatformStoredKey. With it left true, the keystore rejects a caller-chosen
            // IV when encrypting.
            KeyGenParameterSpec.Builder keyGenParameterSpec = 
                new KeyGenParameterSpec.Builder(alias, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                    .SetBlockModes("GCM")
                    .SetEncryptionPaddings("NoPadding")
                    .SetKeySize(256)
                    .SetRandomizedEncryptionRequired(false);

            keyGenerator.Init(keyGenParameterSpec.Build());

            return keyGenerator.GenerateKey();
        }

        /// <summary>
        /// ivSize is in bytes here, while the AES and EC IV helpers take bits.
        /// </summary>
        private byte[] AndroidGenerateIV(int ivSize)
        {
            byte[] buffer = new byte[ivSize];
            new SecureRandom().NextBytes(buffer);
            return buffer;
        }

        private ISecretKey AndroidRetrieveAesKeyFromKeyStore(string alias)
        {
            // Returns null when the alias is absent or the entry is not a secret-key entry.
            return (androidKeyStore.GetEntry(alias, null) as KeyStore.SecretKeyEntry)?.SecretKey;
        }

        private Cipher AndroidGetCipher(CipherMode mode, ISecretKey key, byte[] iv)
        {
            var cipher = Cipher.GetInstance("AES/GCM/NoPadding");
            cipher.Init(mode, key, new GCMParameterSpec(iv.Length * 8, iv));
            return cipher;
        }

        private void AndroidStoreAesKeyInKeyStore(string alias, byte[] key)
        {
            // Imports raw key bytes under the same GCM, NoPadding and caller-IV rules as
            // AndroidGenerateAesKey.
            androidKeyStore.SetEntry(alias, new KeyStore.SecretKeyEntry(new SecretKeySpec(key, "AES")),
                new KeyProtection.Builder(KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                .SetBlockModes("GCM")
                .SetEncryptionPaddings("NoPadding")
                .SetRandomizedEncryptionRequired(false)
                .Build());
        }

        /// <summary>
        /// With PublicationOnly, concurrent first access may construct more than one Security, each
        /// loading the key store, but every caller receives the same published instance.
        /// </summary>
        private static Lazy<ISecurity> instance = new Lazy<ISecurity>(() => new Security(), LazyThreadSafetyMode.PublicationOnly);

        public static ISecurity SharedInstance => instance.Value;

        public byte[] RetrieveOrGenerateAesKey(string alias)
        {
            // Returns the raw DAO-stored key bytes, creating and saving a 256-bit key if the alias
            // has none.
            return RetrieveFromDaoOrGenerateAesKey(alias);
        }
    }
}
