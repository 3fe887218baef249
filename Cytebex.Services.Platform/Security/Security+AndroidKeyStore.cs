using System.IO;
using Android.Security.Keystore;
using Javax.Crypto;
using Javax.Crypto.Spec;
using KeyStore = Java.Security.KeyStore;

namespace Cytebex.Services.Platform.Security
{
	public partial class Security
	{
		private void PlatformInit()
		{
			androidKeyStore = KeyStore.GetInstance(AndroidKeyStore);
			// Loading with null is how the Android key store is opened; it needs no stream or
			// password.
			androidKeyStore.Load(null);
		}

		private EncryptionResult AesEncryptPlatformStoredKey(byte[] data, string alias)
		{
			var key = AndroidRetrieveOrGenerateAesKey(alias);
			var iv = AndroidGenerateIV(12);
			var cipher = AndroidGetCipher(CipherMode.EncryptMode, key, iv);

			using (var combinedStream = new MemoryStream())
			{
				using (var binaryWriter = new BinaryWriter(combinedStream))
				{
					// The 12-byte IV goes in front of the ciphertext; decryption reads exactly 12
					// bytes back.
					binaryWriter.Write(iv);
					var encryptedData = cipher.DoFinal(data);
					binaryWriter.Write(encryptedData);

					return new EncryptionResult(combinedStream.ToArray());
				}
			}
		}

		/// <summary>
		/// Does not generate a key; a missing alias gives a null key and the cipher setup fails.
		/// </summary>
		private byte[] AesDecryptPlatformStoredKey(byte[] encryptedData, string alias)
		{
			var key = AndroidRetrieveAesKeyFromKeyStore(alias);

			using (var combinedStream = new MemoryStream(encryptedData))
			{
				using (var binaryReader = new BinaryReader(combinedStream))
				{
					var iv = binaryReader.ReadBytes(12);
					var cipher = AndroidGetCipher(CipherMode.DecryptMode, key, iv);

					return cipher.DoFinal(binaryReader.ReadBytes(encryptedData.Length - iv.Length));
				}
			}
		}

		/// <summary>
		/// Retrieve the AES key from the android keystore, or generate a new key if it doesn't exist.
		/// In the case of a lost key, the resulting data will be irrecoverable. This is primarily to stop the key from being backed up.
		/// </summary>
		/// <param name="alias">Unique identifier for the secure storage item</param>
		/// <returns>AES key</returns>
		private ISecretKey AndroidRetrieveOrGenerateAesKey(string alias)
		{
			var result = AndroidRetrieveAesKeyFromKeyStore(alias);
			if (result == null)
			{
				// The result of generating is discarded and the key is read back from the store so
				// both paths return the same stored entry.
				AndroidGenerateAesKey(alias);
				result = AndroidRetrieveAesKeyFromKeyStore(alias);
			}

			return result;
		}

		/// <summary>
		/// Generate an AES key for encryption, and add it to the android keystore.
		/// </summary>
		/// <param name="alias">Unique identifier for the secure storage item</param>
		/// <returns></returns>
		private ISecretKey AndroidGenerateAesKey(string alias)
		{
			var keyGenerator = KeyGenerator.GetInstance("AES", AndroidKeyStore);

			var builder = new KeyGenParameterSpec.Builder(alias,
					KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
				.SetBlockModes(new string[] { "GCM" })
				.SetEncryptionPaddings(new string[] { "NoPadding" })
				.SetKeySize(Constants.DefaultAesKeyBitSize)
				.SetRandomizedEncryptionRequired(false);

			keyGenerator.Init(builder.Build());
			return keyGenerator.GenerateKey();
		}

		/// <summary>
		/// Generate a cryptographically secure random IV of the given size.
		/// </summary>
		/// <param name="ivSize">The size in bytes.</param>
		/// <returns></returns>
		private byte[] AndroidGenerateIV(int ivSize)
		{
			var iv = new byte[ivSize];
			new Java.Security.SecureRandom().NextBytes(iv);
			return iv;
		}

		/// <summary>
		/// Retrieve a key from the Android Key Store.
		/// </summary>
		/// <param name="alias">Unique alias for the key in the Key Store</param>
		/// <returns></returns>
		private ISecretKey AndroidRetrieveAesKeyFromKeyStore(string alias)
		{
			var secretKeyEntry = androidKeyStore.GetEntry(alias, null) as KeyStore.SecretKeyEntry;
			var secretKey = secretKeyEntry?.SecretKey;

			return secretKey;
		}

		/// <summary>
		/// Initialize a cipher.
		/// </summary>
		/// <param name="mode">Encrypt or Decrypt</param>
		/// <param name="key">Key to use for the cipher</param>
		/// <param name="iv">Initialization vector</param>
		/// <returns></returns>
		private Javax.Crypto.Cipher AndroidGetCipher(CipherMode mode, ISecretKey key, byte[] iv)
		{
			var cipher = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding");
			// The IV length in bits is also used as the tag length, so a 12-byte IV gives a 96-bit
			// tag; decryption must use the same IV size.
			cipher.Init(mode, key, new GCMParameterSpec(iv.Length * 8, iv));
			return cipher;
		}

		private void AndroidStoreAesKeyInKeyStore(string alias, byte[] key)
		{
			// Imports raw key bytes with GCM and no padding, matching the generated keys.
			androidKeyStore.SetEntry(
				alias,
				new KeyStore.SecretKeyEntry(new SecretKeySpec(key, "AES")),
				new KeyProtection.Builder(KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
					.SetBlockModes(new string[] { "GCM" })
					.SetEncryptionPaddings(new string[] { "NoPadding" })
					.SetRandomizedEncryptionRequired(false) // Our IVs are all unique.
					.Build());
		}
	}
}
