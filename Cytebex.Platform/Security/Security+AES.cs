using System;
using System.IO;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;

namespace Cytebex.Platform.Security
{
    public partial class Security
    {
        /// <summary>
        /// Encrypts the <paramref name="message"/> using the <paramref name="alias"/> to lookup the 256 bit AES key.
        /// The bytes returned from this method are as follows:
        /// No nonSecretPayload, 96 bit iv (initialization vector), encryptedMessage
        /// </summary>
        /// <param name="alias">the key alias to use for lookup the 256 bit AES key.</param>
        /// <param name="message">the bytes to encrypt.</param>
        /// <returns>The NO nonSecretPayload + IV(initialization vector) + encrypted message as a byte array.</returns>
        public EncryptionResult AesEncrypt(KeyStorage keyStorage, string alias, byte[] message)
        {
            EncryptionResult result = null;

            // Null or empty input is not encrypted; the result carries a null payload instead of
            // throwing.
            if (message is null || message.Length == 0)
            {
                result = new EncryptionResult(null);
            }
            else
            {
                try
                {
                    // An unlisted storage value leaves result null, which is returned to the
                    // caller without error.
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
                catch (Exception exception)
                {
                    // Since legacy exceptions messages are no longer supported we do not simply pass on what we catch
                    Log.Error(LogEnum.P0471, args: new object[] { exception });
                    // Every failure, including invalid arguments, is wrapped in
                    // EncryptionException with the original as inner exception.
                    throw new EncryptionException("Encryption failed", exception);
                }
            }

            // The inner helpers log and return null on cipher errors, so a null here can also mean
            // a failed encryption that was not thrown.
            return result;
        }

        /// <summary>
        /// Decrypts the <paramref name="encryptedMessage"/> using the <paramref name="alias"/> to lookup the 256 bit AES key.
        /// It is assumed that the <paramref name="encryptedMessage"/> is prepended with has a 96 bit initialization vector (IV).
        /// </summary>
        /// <param name="alias">the key alias to use for lookup the 256 bit AES key.</param>
        /// <param name="encryptedMessage">the encrypted message prepended with a 96 bit initialization vector (IV) to decrypt.</param>
        /// <returns>The decrypted message in bytes.</returns>
        public byte[] AesDecrypt(KeyStorage keyStorage, string alias, byte[] encryptedMessage)
        {
            byte[] result = null;

            // Null or empty input returns null rather than an empty array.
            if (encryptedMessage is not null && encryptedMessage.Length > 0)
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
                            // One-time keys are handed back to the caller and never stored, so
                            // there is no key to look up here.
                            throw new NotSupportedException("Decryting with KeyStorage.None is not supported");
                    }
                }
                catch (Exception exception)
                {
                    // Since legacy exceptions messages are no longer supported we do not simply pass on what we catch
                    Log.Error(LogEnum.P0471, args: new object[] { exception });
                    // Wraps all failures in DecryptionException; a GCM tag mismatch from the inner
                    // helper yields null rather than reaching here.
                    throw new DecryptionException("Decryption failed", exception);
                }
            }

            return result;
        }

        private EncryptionResult AesEncryptEssentialsStoredKey(byte[] message, string alias)
        {
            // Retrieve the existing key for the given alias, or create a new 256 bit AES key
            byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);

            // Encrypt the message using the existing key
            return AesEncrypt(message, key);
        }

        private EncryptionResult AesEncryptAppStoredKey(byte[] message, string alias)
        {
            // Retrieve the existing key for the given alias, or create a new 256 bit AES key
            byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);

            // Encrypt the message using the existing key
            return AesEncrypt(message, key);
        }

        /// <summary>
        /// Decrypting under an unknown alias generates and stores a fresh key, after which
        /// authentication fails and null is returned.
        /// </summary>
        private byte[] AesDecryptEssentialsStoredKey(byte[] encryptedMessage, string alias)
        {
            // Retrieve the existing key for the given alias, or create a new 256 bit AES key
            byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);

            // Decrypt the message using the existing key
            return AesDecrypt(encryptedMessage, key);
        }

        /// <summary>
        /// Same as above for the data store: an unknown alias creates and persists a key that
        /// cannot open the message.
        /// </summary>
        private byte[] AesDecryptAppStoredKey(byte[] encryptedMessage, string alias)
        {
            // Retrieve the existing key for the given alias, or create a new 256 bit AES key
            byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);

            // Decrypt the message using the existing key
            return AesDecrypt(encryptedMessage, key);
        }

        /// <summary>
        /// Blocks on the async secure-storage calls inside the lock so the read-check-write
        /// sequence stays atomic for this process.
        /// </summary>
        private byte[] RetrieveFromEssentialsOrGenerateAesKey(string alias)
        {
            byte[] key = null;

            // Lock to prevent concurrent key creation
            lock (aesLock)
            {
                // Attempt to retrieve key for alias
                string keyString = Microsoft.Maui.Storage.SecureStorage.GetAsync(alias).GetAwaiter().GetResult();
                // A null value means no key stored; an empty string decodes to an empty array,
                // which is not null, so no key is generated and the length check later throws.
                key = keyString?.Base64Decode();

                if (key is null)
                {
                    // No key found for the alias, generate a new one
                    const int keySize = 256;
                    // 256 bits gives a 32-byte key.
                    key = GenerateAesKey(keySize);

                    // Save the new key
                    Microsoft.Maui.Storage.SecureStorage.SetAsync(alias, key.Base64Encode()).GetAwaiter().GetResult();
                }
            }

            return key;
        }

        private byte[] RetrieveFromDaoOrGenerateAesKey(string alias)
        {
            byte[] key = null;

            // Lock to prevent concurrent key creation
            lock (aesLock)
            {
                // Attempt to retrieve key for alias
                string keyString = RetrieveKeyFromDAO(alias);
                // Keys are stored in the data store as Base64 text; a null lookup means no key
                // yet.
                key = keyString?.Base64Decode();

                if (key is null)
                {
                    // No key found for the alias, generate a new one
                    const int keySize = 256;
                    key = GenerateAesKey(keySize);

                    // Save the new key
                    SaveKeyInDAO(alias, key.Base64Encode());
                }
            }

            return key;
        }

        /// <summary>
        /// Generates a nonce to be used as an initialization vector (IV), throws on
        /// bad IV sizes.
        /// </summary>
        /// <remarks>
        /// While NIST does support smaller IV sizes than 96 bits, it has been
        /// recommended to use a small up to a 2^32 hard limit of messages are encrypted
        /// with any particular AES key.  There does not seem to be an upper bound on a
        /// single message encryption size.
        /// </remarks>
        /// <returns>An IV of the given bit size.</returns>
        private byte[] GenerateAesIV(int size)
        {
            // Sizes are in bits; 96 gives 12 bytes, and any size not a whole number of bytes is
            // rejected.
            if (size < 96 || size % 8 != 0)
            {
                throw new ArgumentException($"Invalid IV size: {size}");
            }

            return GenerateRandomBytes(size);
        }

        private byte[] GenerateAesKey(int size)
        {
            if (!IsValidAesKeyLength(size))
            {
                throw new ArgumentException($"Invalid key size: {size}");
            }

            // Size is in bits: 256 yields 32 random bytes.
            return GenerateRandomBytes(size);
        }

        /// <summary>
        /// Generate random AES key and use it to encrypt the message
        /// No key is persisted and metadata is not added to the encrypted message
        /// </summary>
        private OneTimeEncryptionResult AesEncryptOneTimeUse(byte[] data)
        {
            // A 256 bit key
            byte[] key = GenerateAesKey(256);
            // The IV is prepended so the caller can decrypt with only the returned key; the key
            // goes back to the caller inside the result.
            var encryptionResult = AesEncrypt(data, key, prependIV: true);
            return new OneTimeEncryptionResult(encryptionResult.EncryptedBytes, key);
        }

        /// <summary>
        /// Encrypts the <paramref name="secretMessage"/> using the provided <paramref name="key"/>.
        /// The bytes returned from this method are as follows:
        /// The given <paramref name="nonSecretPayload"/> + Initialization Vector (IV) (if <paramref name="prependIV"/> == true) + encrypted <paramref name="secretMessage"/>
        /// </summary>
        /// <param name="secretMessage">the bytes to encrypt.</param>
        /// <param name="key">The 256 bit key.</param>
        /// <param name="iv"></param>
        /// <param name="prependIV"></param>
        /// <param name="nonSecretPayload">(Optional) An optional metadata payload.</param>
        /// <returns>The metadata (<paramref name="nonSecretPayload"/>) + IV(initialization vector) + encrypted message as a byte array.</returns>
        private EncryptionResult AesEncrypt(byte[] secretMessage, byte[] key, byte[] iv = null, bool prependIV = true, byte[] nonSecretPayload = null)
        {
            // Key length is checked in bits: a 32-byte key is 256 bits.
            if (key is null || !IsValidAesKeyLength(key.Length * 8))
            {
                throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
            }

            if (secretMessage is null || secretMessage.Length == 0)
            {
                // Empty input is returned as is, so the result holds neither IV nor tag.
                return new EncryptionResult(secretMessage);
            }

            // for later to prepend easier
            nonSecretPayload = nonSecretPayload ?? new byte[] { };

            if (iv == null)
            {
                // 96 bit nonce
                iv = GenerateAesIV(96);
            }

            try
            {
                // Create and initialise the cipher
                var cipher = new GcmBlockCipher(new AesEngine());
                // 128-bit tag; the payload is authenticated as associated data, so changing it
                // makes decryption fail.
                AeadParameters parameters = new AeadParameters(new KeyParameter(key), 128, iv, nonSecretPayload);
                cipher.Init(true, parameters);

                // Encipher the message
                var cipherText = new byte[cipher.GetOutputSize(secretMessage.Length)];
                int len = cipher.ProcessBytes(secretMessage, 0, secretMessage.Length, cipherText, 0);
                cipher.DoFinal(cipherText, len);

                // Assemble message
                using (var combinedStream = new MemoryStream())
                {
                    using (var binaryWriter = new BinaryWriter(combinedStream))
                    {
                        // First write the non-secret data
                        binaryWriter.Write(nonSecretPayload);

                        // Write the IV if requested
                        if (prependIV)
                        {
                            binaryWriter.Write(iv);
                        }

                        // Lastly, write the cipher text 
                        binaryWriter.Write(cipherText);

                        // Layout is payload, then IV if written, then ciphertext and tag; with
                        // defaults that is 12 + n + 16 bytes.
                        return new EncryptionResult(combinedStream.ToArray());
                    }
                }
            }
            catch (Exception exception) when (exception is CryptoException or GeneralSecurityException)
            {
                // Since legacy exceptions messages are no longer supported we do not simply pass on what we catch
                Log.Error(LogEnum.P0104, args: new object[] { exception.Message, exception.StackTrace });
            }

            // Reached only after a logged cipher error; callers see null rather than an exception.
            return null;
        }

        /// <summary>
        /// Decrypts the <paramref name="encryptedMessage"/> with the given <paramref name="key"/>.
        /// It is assumed <paramref name="encryptedMessage"/> is prepended with an intialization vector (IV).
        /// </summary>
        /// <remarks>
        /// This method fully consumes the input encrypted byte array and thus any payload must be prepended
        /// before the IV.  There's no need to pass in the non-secret payload as it will be read from the
        /// <paramref name="encryptedMessage"/> passed in based on the payload length parameter.
        /// </remarks>
        /// <param name="encryptedMessage">The encrypted message with IV prepended.</param>
        /// <param name="key">The 256 bit key.</param>
        /// <param name="iv"></param>
        /// <param name="ivSize">IV bit length</param>
        /// <param name="nonSecretPayloadLength">(Optional) Length of any non-encrypted data prepended to the message.</param>
        /// <returns>Decrypted bytes.</returns>
        private byte[] AesDecrypt(byte[] encryptedMessage, byte[] key, byte[] iv = null, int ivSize = 96, int nonSecretPayloadLength = 0)
        {
            if (key is null || !IsValidAesKeyLength(key.Length * 8))
            {
                throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
            }

            if (encryptedMessage is null || encryptedMessage.Length == 0)
            {
                // Null and empty inputs come back unchanged.
                return encryptedMessage;
            }

            using (var cipherStream = new MemoryStream(encryptedMessage))
            using (var cipherReader = new BinaryReader(cipherStream))
            {
                // The payload length must match what was written at encryption, since it is read
                // as the associated data.
                var nonSecretPayload = cipherReader.ReadBytes(nonSecretPayloadLength);

                // Read the IV
                if (iv == null)
                {
                    // Bit size is converted to bytes: 96 reads 12 bytes.
                    iv = cipherReader.ReadBytes(ivSize / 8);
                }

                // Read the message
                try
                {
                    // Create/initialise cipher
                    var cipher = new GcmBlockCipher(new AesEngine());
                    AeadParameters parameters = new AeadParameters(new KeyParameter(key), 128, iv, nonSecretPayload);
                    cipher.Init(false, parameters);

                    // Read the cipher text
                    var cipherText = cipherReader.ReadBytes(encryptedMessage.Length - nonSecretPayloadLength);

                    // Process the bytes into plain text
                    var plainText = new byte[cipher.GetOutputSize(cipherText.Length)];
                    var len = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
                    // Throws if the tag does not verify, so tampered data or a wrong key lands in
                    // the catch and null is returned.
                    cipher.DoFinal(plainText, len);

                    return plainText;
                }
                catch (Exception exception) when (exception is CryptoException or GeneralSecurityException)
                {
                    // Since legacy exceptions messages are no longer supported we do not simply pass on what we catch
                    Log.Error(LogEnum.P0105, args: new object[] { exception.Message, exception.StackTrace });
                    return null;
                }
            }
        }

        /// <summary>
        /// Helper method to generate a specified number of random bytes using a cryptographic random number generator.
        /// 
        /// Rather than using .NET's built-in Random class, we use BouncyCastle's SecureRandom,
        /// which is a cryptographic random number generator.  Note that this does incur a performance penalty.
        /// </summary>
        /// <param name="bitSize"></param>
        /// <returns></returns>
        private byte[] GenerateRandomBytes(int bitSize)
        {
            var rnd = new SecureRandom();
            // The size is in bits; it is divided by 8, so a size not a multiple of 8 is truncated.
            byte[] buffer = new byte[bitSize / 8];
            rnd.NextBytes(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Returns if the AES key is considered valid by valid we mean either a
        /// 128, 256, or 512 bit key.
        /// </summary>
        /// <param name="keyLengthInBits">the length of the key in bits to check for validity.</param>
        /// <returns>true if this is a valid key size otherwise false.</returns>
        private bool IsValidAesKeyLength(int keyLengthInBits)
        {
            // start small and work your way up.
            return keyLengthInBits switch
            {
                128 or
                256 or
                512 => true,
                _ => false
            };
        }
    }
}
