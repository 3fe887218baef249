namespace Cytebex.Platform.Security
{
    /// <summary>
    /// KeyStorage can be an important defense-in-depth against key compromise by storing keys for symmetric cryptography,
    /// digital signing, message authentication codes (MACs), and key derivation in hardware-backed storage such as
    /// KeyStore on Android and the Secure Enclave on iOS. In cases where hardware-backed storage is not immediately,
    /// dependably available, software-backed storage can be used.
    /// </summary>
    public enum KeyStorage
    {
        /// <summary>
        /// Storage using DependencyService to invoke each platform's native key storage mechanism. (i.e. KeyStore on Android
        /// and Secure Enclave on iOS) Store keys and or encrypted data blobs on the provided platform.
        /// </summary>
        Platform,

        /// <summary>
        /// Storage using MAUI Essentials SecureStorage API. Store keys and or encrypted data blobs here.
        /// </summary>
        Essentials,

        /// <summary>
        /// Storage on the device's file system. Store encrypted data blobs here.
        /// </summary>
        App,

        /// <summary>
        /// None used typically not required for Asymmetric use.
        /// </summary>
        None
    }
}
