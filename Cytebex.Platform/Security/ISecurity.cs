using System.Security.Cryptography.X509Certificates;

namespace Cytebex.Platform.Security
{
    public interface ISecurity
    {
        string RetrieveCertificate(string aliasString);

        void SaveCertificate(string aliasString, string certificate);

        /// <summary>
        /// Retrieves the private key that is stored in a key store under the provided alias.
        /// </summary>
        /// <param name="aliasString">The alias that was used to store the key.</param>
        /// <returns>The private key string corresponding to the given alias, or null if no key was found or the keystore is corrupt.</returns>
        string RetrieveKey(string aliasString);

        /// <summary>
        /// A SHA-256 digest is always 32 bytes, whatever the input length.
        /// </summary>
        byte[] ComputeSHA256Hash(byte[] bytes);

        byte[] RetrieveOrGenerateAesKey(string aliasString);

        /// <summary>
        /// A message encrypted here decrypts only with the key found under the same storage kind
        /// and alias.
        /// </summary>
        EncryptionResult AesEncrypt(KeyStorage keyStorage, string aliasString, byte[] message);

        byte[] AesDecrypt(KeyStorage keyStorage, string aliasString, byte[] encryptedMessage);

        string KeyPairPkcs10(string aliasString, string azureId);

        byte[] Sign(string aliasString, byte[] bytesToSign);

        /// <summary>
        /// Takes a certificate PEM instead of an alias, so signatures can be checked against keys
        /// not held in the store.
        /// </summary>
        bool VerifySignature(string certificatePem, byte[] message, byte[] signature);

        /// <summary>
        /// Data is passed as several separate buffers, not one array.
        /// </summary>
        EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data);

        byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData);

        byte[] EcPrivateKey(string aliasString);

        string EcRawPublicKey(string aliasString);

        X509Certificate2 CreateX509CertificateFromPem(string certPem, string privateKeyString);

        string GetPrivateKeyAsString(string alias);
    }
}
