using System;
using System.IO;
using Cytebex.Services.Platform.Common.Extensions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Log = Cytebex.Services.Platform.Logging.Log;
using LogEnum = Cytebex.Services.Platform.Logging.LogEnum;

namespace Cytebex.Services.Platform.Security
{
	public partial class Security : ISecurity
	{
		/// <summary>
		/// Shared by both AES key lookups so the same alias is never generated and stored twice at
		/// once by two threads.
		/// </summary>
		private readonly object aesLock = new();

		public byte[] RetrieveOrGenerateAesKey(string alias)
		{
			return RetrieveFromDaoOrGenerateAesKey(alias);
		}

		/// <summary>
		/// Encrypt a message using the specified AES key
		/// </summary>
		/// <param name="keyStorage">Specifies which key retrieval mechanism to use</param>
		/// <param name="alias"></param>
		/// <param name="message"></param>
		/// <returns>EncryptionResult</returns>
		public EncryptionResult AesEncrypt(KeyStorage keyStorage, string alias, byte[] message)
		{
			EncryptionResult result = null;

			// Null or empty input is not encrypted; the result wraps null instead of throwing.
			if (message == null || message.Length == 0)
			{
				result = new EncryptionResult(null);
			}
			else
			{
				try
				{
					switch (keyStorage)
					{
						case KeyStorage.Platform:
							result = AesEncryptPlatformStoredKey(message, alias);
							break;
						case KeyStorage.Essentials:
							result = AesEncryptEssentialsStoredKey(message, alias);
							break;
						case KeyStorage.App:
							result = AesEncryptAppStoredKey(message, alias);
							break;
						case KeyStorage.None:
							result = AesEncryptOneTimeUse(message);
							break;
					}
				}
				catch (Exception e)
				{
					// Every failure below, including a bad alias or store error, reaches the
					// caller as EncryptionException with the cause inside.
					throw new EncryptionException("Encryption failed", e);
				}
			}

			return result;
		}

		/// <summary>
		/// Decrypt a message using the specified AES key
		/// </summary>
		/// <param name="keyStorage">Specifies which key retrieval mechanism to use. Decrypt with None is not supported.</param>
		/// <param name="alias"></param>
		/// <param name="encryptedMessage"></param>
		/// <returns>The decrypted message</returns>
		public byte[] AesDecrypt(KeyStorage keyStorage, string alias, byte[] encryptedMessage)
		{
			byte[] result = null;

			// Null or empty input returns null without touching any key.
			if (encryptedMessage != null && encryptedMessage.Length != 0)
			{
				try
				{
					switch (keyStorage)
					{
						case KeyStorage.Platform:
							result = AesDecryptPlatformStoredKey(encryptedMessage, alias);
							break;
						case KeyStorage.Essentials:
							result = AesDecryptEssentialsStoredKey(encryptedMessage, alias);
							break;
						case KeyStorage.App:
							result = AesDecryptAppStoredKey(encryptedMessage, alias);
							break;
						case KeyStorage.None:
							// A None key is generated per call and handed back to the caller, so
							// there is nothing stored to decrypt with here.
							throw new NotImplementedException("Decryting with KeyStorage.None is not supported");
					}
				}
				catch (Exception e)
				{
					// NotImplementedException from the None case is also wrapped here, so callers
					// see DecryptionException.
					throw new DecryptionException("Decryption failed", e);
				}
			}

			return result;
		}

		private EncryptionResult AesEncryptEssentialsStoredKey(byte[] message, string alias)
		{
			byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);
			return AesEncrypt(message, key);
		}

		private EncryptionResult AesEncryptAppStoredKey(byte[] message, string alias)
		{
			byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);
			return AesEncrypt(message, key);
		}

		private byte[] AesDecryptEssentialsStoredKey(byte[] encryptedMessage, string alias)
		{
			byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);
			return AesDecrypt(encryptedMessage, key);
		}

		private byte[] AesDecryptAppStoredKey(byte[] encryptedMessage, string alias)
		{
			byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);
			return AesDecrypt(encryptedMessage, key);
		}

		/// <summary>
		/// Retrieve the AES key from the Xamarin.Essentials native storage, or generate a new key if it doesn't exist.
		/// In the case of a lost key, the resulting data will be irrecoverable. This is primarily to stop the key from being backed up.
		/// </summary>
		/// <param name="alias">Unique identifier for the secure storage item</param>
		/// <returns>AES key</returns>
		private byte[] RetrieveFromEssentialsOrGenerateAesKey(string alias)
		{
			byte[] result = null;
			// The read, generate and save must happen under one lock; otherwise two callers could
			// each write a different key and data encrypted with the first would no longer
			// decrypt.
			lock (aesLock)
			{
				// Blocks on the async call so this method can stay synchronous.
				string keyString = Xamarin.Essentials.SecureStorage.GetAsync(alias).GetAwaiter().GetResult();
				result = keyString?.Base64Decode();
				// A missing entry means a new key; data encrypted under an earlier key for this
				// alias cannot be recovered.
				if (result == null)
				{
					result = GenerateAesKey(Constants.DefaultAesKeyBitSize);
					Xamarin.Essentials.SecureStorage.SetAsync(alias, result.Base64Encode()).GetAwaiter().GetResult();
				}
			}

			return result;
		}

		/// <summary>
		/// Retrieve the AES key from the local data store, or generate a new key if it doesn't exist.
		/// </summary>
		/// <param name="alias">Unique identifier for the secure storage item</param>
		/// <returns>AES key</returns>
		private byte[] RetrieveFromDaoOrGenerateAesKey(string alias)
		{
			byte[] result = null;
			// Same lock as the Essentials path, so one store's lookup also waits on the other's.
			lock (aesLock)
			{
				string keyString = RetrieveKeyFromDAO(alias);
				result = keyString?.Base64Decode();

				if (result == null)
				{
					result = GenerateAesKey(Constants.DefaultAesKeyBitSize);
					SaveKeyInDAO(alias, result.Base64Encode());
				}
			}

			return result;
		}

		/// <summary>
		/// Generate an initialization vector (IV) of the given size.
		/// </summary>
		/// <param name="size">The size in bits.</param>
		/// <returns></returns>
		private byte[] GenerateAesIV(int size)
		{
			// GCM needs at least 96 bits here, and the size must be whole bytes because it is
			// divided by 8 later.
			if (size < 96 || (size % 8) != 0)
			{
				throw new ArgumentException(string.Format("Invalid IV size: {0}", size));
			}

			return GenerateRandomBytes(size);
		}

		/// <summary>
		/// Generate a key of the given size.
		/// </summary>
		/// <param name="size">The size in bits.</param>
		/// <returns></returns>
		private byte[] GenerateAesKey(int size)
		{
			if (!IsValidAesKeyLength(size))
			{
				throw new ArgumentException(string.Format("Invalid key size: {0}", size));
			}

			// Size is in bits; 256 gives a 32-byte key.
			return GenerateRandomBytes(size);
		}

		/// <summary>
		/// One time use approach that returns the necessary data.
		/// </summary>
		/// <param name="data">Data to be encrypted</param>
		/// <returns>A result containing the ciphertext of the provided data and the randomly generated AES key.</returns>
		private OneTimeEncryptionResult AesEncryptOneTimeUse(byte[] data)
		{
			byte[] key = GenerateAesKey(Constants.DefaultAesKeyBitSize);
			EncryptionResult aesResult = AesEncrypt(data, key);
			// The caller must keep this key; it is stored nowhere else.
			return new OneTimeEncryptionResult(aesResult.EncryptedBytes, key);
		}

		/// <summary>
		/// Encrypt clear text message using AES in GCM mode.
		/// </summary>
		/// <param name="secretMessage">Message to be encrypted</param>
		/// <param name="key"></param>
		/// <param name="iv"></param>
		/// <param name="prependIV"></param>
		/// <param name="nonSecretPayload">Data sent along with encrypted message for integrity verification</param>
		/// <returns>
		/// Bytes containing the non-secret payload, the IV, the encrypted message and AES tag.
		/// If prependIV is false then the IV is left out.
		/// </returns>
		private EncryptionResult AesEncrypt(byte[] secretMessage, byte[] key, byte[] iv = null, bool prependIV = true, byte[] nonSecretPayload = null)
		{
			// Key length is checked in bits, so a 32-byte key passes as 256.
			if (key == null || !IsValidAesKeyLength(key.Length * 8))
			{
				throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
			}

			if (secretMessage == null || secretMessage.Length == 0)
			{
				// Empty input comes back as is, with no IV or tag added.
				return new EncryptionResult(secretMessage);
			}

			nonSecretPayload = nonSecretPayload ?? new byte[] { };

			if (iv == null)
			{
				// 96 bits gives a 12-byte IV, the same size the decrypt side reads by default.
				iv = GenerateAesIV(Constants.DefaultAesIVBitSize);
			}

			try
			{
				//Using the BounceCastle Advanced Encryption Standard (AES) engine
				var cipher = new GcmBlockCipher(new AesEngine());
				// 128 is the tag length in bits, so the output carries a 16-byte tag after the
				// ciphertext.
				var parameters = new AeadParameters(new KeyParameter(key), Constants.DefaultAesMacBitSize, iv, nonSecretPayload);

				//Initializes the cipher with the specified parameters.
				cipher.Init(true, parameters);

				// Perform the encryption.
				var encryptedBytes = new byte[cipher.GetOutputSize(secretMessage.Length)];
				var length = cipher.ProcessBytes(secretMessage, 0, secretMessage.Length, encryptedBytes, 0);
				cipher.DoFinal(encryptedBytes, length);

				using var combinedStream = new MemoryStream();
				using var binaryWriter = new BinaryWriter(combinedStream);
				// Layout is payload, then IV, then ciphertext with tag; the decrypt side must read
				// them in the same order and sizes.
				binaryWriter.Write(nonSecretPayload);

				if (prependIV)
				{
					binaryWriter.Write(iv);
				}

				binaryWriter.Write(encryptedBytes);

				return new EncryptionResult(combinedStream.ToArray());
			}
			catch (Exception e) when (e is CryptoException || e is GeneralSecurityException)
			{
				Log.Error(LogEnum.P0104, e);
				// Crypto errors are logged and give null rather than an exception, so callers must
				// check for null.
				return null;
			}
		}

		/// <summary>
		/// Decrypt encrypted message using AES in GCM mode.
		/// </summary>
		/// <param name="encryptedMessage">Encrypted message</param>
		/// <param name="key"></param>
		/// <param name="iv"></param>
		/// <param name="ivSize"></param>
		/// <param name="nonSecretPayloadLength"></param>
		/// <returns></returns>
		private byte[] AesDecrypt(byte[] encryptedMessage, byte[] key, byte[] iv = null, int ivSize = Constants.DefaultAesIVBitSize, int nonSecretPayloadLength = 0)
		{
			if (key == null || !IsValidAesKeyLength(key.Length * 8))
			{
				throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
			}

			if (encryptedMessage == null || encryptedMessage.Length == 0)
			{
				// Empty input is returned unchanged, mirroring the encrypt side.
				return encryptedMessage;
			}

			using (var cipherStream = new MemoryStream(encryptedMessage))
			using (var cipherReader = new BinaryReader(cipherStream))
			{
				//Getting the payload
				var nonSecretPayload = cipherReader.ReadBytes(nonSecretPayloadLength);

				//If no Iv is provided read from the cipher stream
				if (iv == null)
				{
					//Getting the Iv
					iv = cipherReader.ReadBytes(ivSize / 8);
				}

				try
				{
					//Using the BounceCastle Advanced Encryption Standard (AES) engine
					var cipher = new GcmBlockCipher(new AesEngine());
					var parameters = new AeadParameters(new KeyParameter(key), Constants.DefaultAesMacBitSize, iv, nonSecretPayload);

					//Initializes the cipher with the specified parameters.
					cipher.Init(false, parameters);

					//Decrypt Cipher Text
					var cipherText = cipherReader.ReadBytes(encryptedMessage.Length - nonSecretPayloadLength);
					// With a 16-byte tag, plaintext size is the ciphertext length minus 16.
					var plainText = new byte[cipher.GetOutputSize(cipherText.Length)];

					var length = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
					// DoFinal checks the tag; a wrong key, IV or payload makes it throw and the
					// method returns null.
					cipher.DoFinal(plainText, length);

					return plainText;
				}
				catch (Exception e) when (e is CryptoException || e is GeneralSecurityException)
				{
					Log.Error(LogEnum.P0105, e);
					// A tag mismatch ends here as null, not as an exception.
					return null;
				}
			}
		}

		/// <summary>
		/// Generate random bytes of the given size. This function provides the IVs and keys.
		/// </summary>
		/// <param name="bitSize">The size in bits.</param>
		/// <returns></returns>
		private byte[] GenerateRandomBytes(int bitSize)
		{
			// Bits are turned into bytes; a size that is not a multiple of 8 is rounded down.
			var bytes = new byte[bitSize / 8];
			var random = new SecureRandom();
			random.NextBytes(bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Check that the key length (in bits) is valid.
		/// </summary>
		/// <param name="keyLengthInBits">The length in bits.</param>
		/// <returns></returns>
		private bool IsValidAesKeyLength(int keyLengthInBits)
		{
			// 512 is accepted by this check, though the AES engine only takes 128, 192 or 256 bit
			// keys.
			return keyLengthInBits == 128 || keyLengthInBits == 256 || keyLengthInBits == 512;
		}
	}
}
