/*
 * Declares the cryptography service and its size constants, with keys and certificates addressed
 * by alias strings. It covers SHA-256 hashing, AES encryption and decryption from a chosen
 * KeyStorage, key pair requests, signing, and signature checks against a PEM certificate.
 * Elliptic-curve encryption takes a private and a public key alias, and EcDecrypt needs the random
 * seed passed alongside the ciphertext.
 */
namespace Cytebex.Services.Platform.Security;

internal static class Constants
{
    internal const int DefaultAesKeyBitSize = 256;
    /// <summary>
    /// 96 bits is 12 bytes, and the 128-bit MAC size below is 16 bytes.
    /// </summary>
    internal const int DefaultAesIVBitSize = 96;
    internal const int DefaultAesMacBitSize = 128;
    internal const int RsaKeySize = 2048;
    /// <summary>
    /// This seed size is given in bytes, unlike the bit sizes around it.
    /// </summary>
    internal const int EcRandomSeedSize = 32;
    internal const int EcIVBitSize = 96;
    internal const int EcMacBitSize = 128;
    internal const int EcRelationshipKeyBitSize = 256;
    internal const string EcPrependBytes = "AAAAAQ==";
}

public interface ISecurity
{
    string RetrieveCertificate(string aliasString);
    void SaveCertificate(string aliasString, string certificate);
    string RetrieveKey(string aliasString);
    byte[] ComputeSHA256Hash(byte[] bytes);
    byte[] RetrieveOrGenerateAesKey(string aliasString);
    EncryptionResult AesEncrypt(KeyStorage keyStorage, string aliasString, byte[] message);
    byte[] AesDecrypt(KeyStorage keyStorage, string aliasString, byte[] encryptedMessage);
    string KeyPairPkcs10(string aliasString);
    byte[] Sign(string aliasString, byte[] bytesToSign);
    bool VerifySignature(string certificatePem, byte[] message, byte[] signature);
    EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data);
    byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData);
    byte[] EcPrivateKey(string aliasString);
    string EcRawPublicKey(string aliasString);
}

/// <summary>
/// Chooses where AesEncrypt and AesDecrypt look up the key for the given alias.
/// </summary>
public enum KeyStorage
{
    Platform,
    Essentials,
    App,
    None
}
