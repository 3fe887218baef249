namespace Cytebex.Services.Platform.Security
{
    /// <summary>
    /// The output of an AES encryption: the IV followed by the ciphertext and its tag, as the
    /// decrypt side reads them back. Null bytes mean there was nothing to encrypt.
    /// </summary>
    public class EncryptionResult
    {
        public EncryptionResult(byte[] encryptedBytes)
        {
            EncryptedBytes = encryptedBytes;
        }

        /// <summary>
        /// The bytes to store or send; hand them back unchanged to decrypt.
        /// </summary>
        public byte[] EncryptedBytes { get; }
    }

    /// <summary>
    /// The result of encrypting with a key made for this one message (KeyStorage.None). The key is
    /// kept nowhere else, so the caller must hand it on to whoever decrypts.
    /// </summary>
    public class OneTimeEncryptionResult : EncryptionResult
    {
        public OneTimeEncryptionResult(byte[] encryptedBytes, byte[] key) : base(encryptedBytes)
        {
            Key = key;
        }

        /// <summary>
        /// The AES key the bytes were encrypted with.
        /// </summary>
        public byte[] Key { get; }
    }

    /// <summary>
    /// The result of an EC encryption: one entry of EncryptedData per input array, each the IV
    /// followed by the ciphertext and tag. The peer derives the same key from RandomSeed.
    /// </summary>
    public class EcEncryptionResult
    {
        public EcEncryptionResult(byte[] randomSeed, byte[][] encryptedData, byte[] key)
        {
            RandomSeed = randomSeed;
            EncryptedData = encryptedData;
            Key = key;
        }

        /// <summary>
        /// The seed mixed into the relationship key; EcDecrypt needs it back.
        /// </summary>
        public byte[] RandomSeed { get; }

        /// <summary>
        /// The encrypted arrays, in the order they were given.
        /// </summary>
        public byte[][] EncryptedData { get; }

        /// <summary>
        /// The relationship key derived for this seed.
        /// </summary>
        public byte[] Key { get; }
    }
}
