/*
 * Round-trips a fixed message through AES under both key storages, and through EC encryption
 * against a self-signed peer certificate. It then checks that flipping one bit of the ciphertext
 * makes decryption fail. Each test registers the platform services first, so ISecurity resolves
 * from the service locator.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Security;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace Tests.Platform
{
    public class SecurityTests
    {
        private static readonly byte[] Message = Encoding.UTF8.GetBytes("session record");

        /// <summary>
        /// Works on a copy, so the original ciphertext stays valid for the round-trip check.
        /// </summary>
        private static byte[] Changed(byte[] bytes)
        {
            var changed = (byte[])bytes.Clone();
            // Flips the lowest bit of the last byte, for example 0x3A becomes 0x3B.
            changed[changed.Length - 1] ^= 1;
            return changed;
        }

        [Fact]
        public void AesRoundTripsAndAChangedByteFailsToDecrypt()
        {
            PlatformServices.Register();
            var security = ServiceUtil.Get<ISecurity>();

            var app = security.AesEncrypt(KeyStorage.App, "AliasAesTest", Message).EncryptedBytes;
            Assert.Equal(Message, security.AesDecrypt(KeyStorage.App, "AliasAesTest", app));
            // With App storage, a bad ciphertext gives null; with Platform storage, the same
            // change throws DecryptionException instead.
            Assert.Null(security.AesDecrypt(KeyStorage.App, "AliasAesTest", Changed(app)));

            var platform = security.AesEncrypt(KeyStorage.Platform, "AliasAesTest", Message).EncryptedBytes;
            Assert.Equal(Message, security.AesDecrypt(KeyStorage.Platform, "AliasAesTest", platform));
            Assert.Throws<DecryptionException>(() => security.AesDecrypt(KeyStorage.Platform, "AliasAesTest", Changed(platform)));
        }

        [Fact]
        public void EcRoundTripsAndAChangedByteFailsToDecrypt()
        {
            PlatformServices.Register();
            var security = ServiceUtil.Get<ISecurity>();
            using var peerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The peer key is on P-256 and the certificate is valid from now for one day.
            var peer = new CertificateRequest("CN=Peer", peerKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            // Saved under an alias so that EcEncrypt and EcDecrypt can find the peer by name.
            security.SaveCertificate("AliasPeerTest", peer.ExportCertificatePem());

            var result = security.EcEncrypt("AliasEcTest", "AliasPeerTest", new[] { Message });

            // Decryption needs the same alias pair and the RandomSeed returned by the encryption.
            Assert.Equal(Message, security.EcDecrypt("AliasEcTest", "AliasPeerTest", result.RandomSeed, result.EncryptedData[0]));
            // The failure surfaces as BouncyCastle's InvalidCipherTextException.
            Assert.Throws<InvalidCipherTextException>(() => security.EcDecrypt("AliasEcTest", "AliasPeerTest", result.RandomSeed, Changed(result.EncryptedData[0])));
        }
    }
}
