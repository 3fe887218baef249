// Stands in for Android: the Android key store (java.security.KeyStore "AndroidKeyStore",
// javax.crypto.KeyGenerator, android.security.keystore specs) and javax.crypto.Cipher AES/GCM,
// encrypting for real with .NET's AesGcm. The phone has no secure hardware here: the keys are kept
// as files in the app's data folder (keystore/), one per alias.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Java.Security
{
    /// <summary>A key.</summary>
    public interface IKey : Android.Runtime.IJavaObject
    {
        string Algorithm { get; }
        byte[] GetEncoded();
    }

    /// <summary>A cryptographically strong random source.</summary>
    public class SecureRandom : Java.Lang.Object
    {
        /// <summary>Fills the array with random bytes.</summary>
        public void NextBytes(byte[] bytes) => RandomNumberGenerator.Fill(bytes);
    }

    /// <summary>The Android key store: secret keys by alias, lasting from one start to the next.</summary>
    public class KeyStore : Java.Lang.Object
    {
        private string folder;

        private KeyStore() { }

        /// <summary>The store of the type; only AndroidKeyStore is here.</summary>
        public static KeyStore GetInstance(string type) =>
            type == "AndroidKeyStore" ? new KeyStore() : throw new KeyStoreException(type + " not found");

        /// <summary>Opens the store.</summary>
        public void Load(ILoadStoreParameter param)
        {
            folder = Android.App.ContextImpl.Instance.Folder("keystore").AbsolutePath;
        }

        /// <summary>The entry under the alias, or null.</summary>
        public IEntry GetEntry(string alias, IProtectionParameter protParam)
        {
            var path = PathOf(alias);
            return File.Exists(path) ? new SecretKeyEntry(new Javax.Crypto.Spec.SecretKeySpec(File.ReadAllBytes(path), "AES")) : null;
        }

        /// <summary>Stores the entry under the alias, replacing any there.</summary>
        public void SetEntry(string alias, IEntry entry, IProtectionParameter protParam) =>
            File.WriteAllBytes(PathOf(alias), ((SecretKeyEntry)entry).SecretKey.GetEncoded());

        internal static void Store(string alias, byte[] key)
        {
            var store = new KeyStore();
            store.Load(null);
            File.WriteAllBytes(store.PathOf(alias), key);
        }

        private string PathOf(string alias)
        {
            if (folder == null) throw new KeyStoreException("Uninitialized keystore");
            return Path.Combine(folder, Convert.ToHexString(Encoding.UTF8.GetBytes(alias)));
        }

        /// <summary>An entry.</summary>
        public interface IEntry : Android.Runtime.IJavaObject
        {
        }

        /// <summary>How an entry is protected.</summary>
        public interface IProtectionParameter : Android.Runtime.IJavaObject
        {
        }

        /// <summary>How the store is loaded.</summary>
        public interface ILoadStoreParameter : Android.Runtime.IJavaObject
        {
        }

        /// <summary>An entry that holds a secret key.</summary>
        public sealed class SecretKeyEntry : Java.Lang.Object, IEntry
        {
            public SecretKeyEntry(Javax.Crypto.ISecretKey secretKey) { SecretKey = secretKey; }

            public Javax.Crypto.ISecretKey SecretKey { get; }
        }
    }

    /// <summary>A key store failure.</summary>
    public class KeyStoreException : Exception
    {
        public KeyStoreException(string message) : base(message) { }
    }
}

namespace Java.Security.Spec
{
    /// <summary>Parameters of an algorithm.</summary>
    public interface IAlgorithmParameterSpec : Android.Runtime.IJavaObject
    {
    }
}

namespace Android.Security.Keystore
{
    /// <summary>What a key may be used for.</summary>
    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2,
    }

    /// <summary>How a key is to be generated in the key store.</summary>
    public sealed class KeyGenParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        private KeyGenParameterSpec() { }

        /// <summary>The alias it will be stored under.</summary>
        public string KeystoreAlias { get; private set; }

        /// <summary>Its size in bits.</summary>
        public int KeySize { get; private set; } = 256;

        /// <summary>Builds a spec.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            private readonly KeyGenParameterSpec spec = new KeyGenParameterSpec();

            public Builder(string keystoreAlias, KeyStorePurpose purposes) { spec.KeystoreAlias = keystoreAlias; }

            public Builder SetBlockModes(params string[] blockModes) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public Builder SetKeySize(int keySize) { spec.KeySize = keySize; return this; }
            public Builder SetRandomizedEncryptionRequired(bool required) => this;
            public KeyGenParameterSpec Build() => spec;
        }
    }

    /// <summary>How an imported key is protected in the key store.</summary>
    public sealed class KeyProtection : Java.Lang.Object, Java.Security.KeyStore.IProtectionParameter
    {
        private KeyProtection() { }

        /// <summary>Builds a protection.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            public Builder(KeyStorePurpose purposes) { }

            public Builder SetBlockModes(params string[] blockModes) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public Builder SetRandomizedEncryptionRequired(bool required) => this;
            public KeyProtection Build() => new KeyProtection();
        }
    }
}

namespace Javax.Crypto
{
    /// <summary>A secret (symmetric) key.</summary>
    public interface ISecretKey : Java.Security.IKey
    {
    }

    /// <summary>Cipher modes.</summary>
    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2,
    }

    /// <summary>Generates keys; an AndroidKeyStore generator stores the key under its spec's alias.</summary>
    public class KeyGenerator : Java.Lang.Object
    {
        private Android.Security.Keystore.KeyGenParameterSpec spec;

        private KeyGenerator() { }

        /// <summary>The generator; only AES from AndroidKeyStore is here.</summary>
        public static KeyGenerator GetInstance(string algorithm, string provider) =>
            algorithm == "AES" && provider == "AndroidKeyStore" ? new KeyGenerator() : throw new NotSupportedException(algorithm + " from " + provider);

        /// <summary>Sets the spec.</summary>
        public void Init(Java.Security.Spec.IAlgorithmParameterSpec @params) => spec = (Android.Security.Keystore.KeyGenParameterSpec)@params;

        /// <summary>Makes a random key and stores it.</summary>
        public ISecretKey GenerateKey()
        {
            var key = RandomNumberGenerator.GetBytes(spec.KeySize / 8);
            Java.Security.KeyStore.Store(spec.KeystoreAlias, key);
            return new Spec.SecretKeySpec(key, "AES");
        }
    }

    /// <summary>A cipher; only AES/GCM/NoPadding is here. The tag follows the ciphertext, as in Java.</summary>
    public class Cipher : Java.Lang.Object
    {
        private CipherMode mode;
        private byte[] key;
        private Spec.GCMParameterSpec gcm;

        private Cipher() { }

        /// <summary>The cipher for the transformation.</summary>
        public static Cipher GetInstance(string transformation) =>
            transformation == "AES/GCM/NoPadding" ? new Cipher() : throw new NotSupportedException(transformation);

        /// <summary>Sets the mode, key and GCM parameters.</summary>
        public void Init(CipherMode opmode, Java.Security.IKey key, Java.Security.Spec.IAlgorithmParameterSpec @params)
        {
            mode = opmode;
            this.key = key.GetEncoded();
            gcm = (Spec.GCMParameterSpec)@params;
        }

        /// <summary>Encrypts (ciphertext then tag) or decrypts and checks the tag.</summary>
        public byte[] DoFinal(byte[] input)
        {
            var tagLength = gcm.TLen / 8;
            using var aes = new AesGcm(key, tagLength);
            if (mode == CipherMode.EncryptMode)
            {
                var output = new byte[input.Length + tagLength];
                aes.Encrypt(gcm.GetIV(), input, output.AsSpan(0, input.Length), output.AsSpan(input.Length));
                return output;
            }
            var plain = new byte[input.Length - tagLength];
            aes.Decrypt(gcm.GetIV(), input.AsSpan(0, plain.Length), input.AsSpan(plain.Length), plain);
            return plain;
        }
    }
}

namespace Javax.Crypto.Spec
{
    /// <summary>GCM's tag length in bits and IV.</summary>
    public class GCMParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        private readonly byte[] iv;

        public GCMParameterSpec(int tLen, byte[] src)
        {
            TLen = tLen;
            iv = (byte[])src.Clone();
        }

        public int TLen { get; }

        public byte[] GetIV() => (byte[])iv.Clone();
    }

    /// <summary>A secret key from its bytes.</summary>
    public class SecretKeySpec : Java.Lang.Object, ISecretKey
    {
        private readonly byte[] key;

        public SecretKeySpec(byte[] key, string algorithm)
        {
            this.key = (byte[])key.Clone();
            Algorithm = algorithm;
        }

        public string Algorithm { get; }

        public byte[] GetEncoded() => (byte[])key.Clone();
    }
}

namespace Javax.Net.Ssl
{
    /// <summary>A failed TLS handshake.</summary>
    public class SSLHandshakeException : Exception
    {
        public SSLHandshakeException(string reason) : base(reason) { }
    }
}
