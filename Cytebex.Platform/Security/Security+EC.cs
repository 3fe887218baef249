using System;
using Cytebex.Platform.Common.Extensions;
using Cytebex.Platform.Data;
using Cytebex.Platform.Logging;
using Cytebex.Platform.Security.Data;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.IO;
using System.Linq;

namespace Cytebex.Platform.Security
{
    public partial class Security
    {
        /// <summary>
        /// Provides a request in the form of a CertificationRequest meeting the
        /// PKCS#10 request for the Elliptical Curve PKI and including the provided 
        /// azureId as the common name and which also has an elliptical curve key pair
        /// that has been generated (or reloaded) for the key alias.  
        /// This key pair matches this new certificate request.  
        /// In addition the private key for private key alias,
        /// also of this key pair, has been securely stored on the local device.
        /// </summary>
        /// <param name="alias">The alias used to lookup the key pair.</param>
        /// <param name="azureId">Related to the Azure ID.</param>
        /// <returns>PKCS#10 request as a string.</returns>
        public string KeyPairPkcs10(string alias, string azureId)
        {
            // CN is built from the id as is; an empty or null id logs and yields no request.
            var subject = string.Empty;
            if (!string.IsNullOrEmpty(azureId))
            {
                subject = string.Format("CN={0}", azureId);
            }
            else
            {
                Log.Info(LogEnum.P0464);
                return null;
            }
            
            // Generates and persists a key pair if none exists, so the request and later
            // signatures use the same stored private key.
            var keypair = RetrieveOrGenerateEcKeyPair(alias);

            // Our local signing implementation.
            // You can easily plug-in your own remote signing using your private key if desired.
            ISignatureFactory signatureFactory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.Id,
                keypair.Private);

            var subjectDn = new X509Name(subject);
            Pkcs10CertificationRequest request =
                new Pkcs10CertificationRequest(signatureFactory, subjectDn, keypair.Public, attributes: null);

            // The request is DER-encoded and then Base64-encoded without PEM header lines, despite
            // the variable name.
            var pemCsrBytes = request.GetDerEncoded();
            
            // Returned string is plain Base64 of the DER request.
            var certificateSigningRequest = pemCsrBytes.Base64Encode();
            return certificateSigningRequest;
        }

        /// <summary>
        /// Retrieve the Elliptical Curve key pair for the key alias, 
        /// or generate a new key pair, persist it, and return it.
        /// </summary>
        /// <param name="alias">The alias used to lookup the key pair.</param>
        /// <returns>The elliptical curve key pair.</returns>
        private AsymmetricCipherKeyPair RetrieveOrGenerateEcKeyPair(string alias)
        {
            // Identical in behaviour to RetreiveOrGenerateEcKeyPair below; both take the same lock
            // and read and write the same aliases.
            AsymmetricCipherKeyPair keyPair;

            // Lock to prevent concrurrent key creation
            lock (ecLock)
            {
                var publicKeyAlias = alias + PublicKeySuffix;
                var privateKeyAlias = alias + PrivateKeySuffix;
                

                ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();

                var securityPublicKeyPem = securityDAO.SecurityData.GetKey(publicKeyAlias);

                var securityPrivateKeyPem = securityDAO.SecurityData.GetKey(privateKeyAlias);

                var securityPublicKey = ConvertPemToPublicKey(securityPublicKeyPem);
                var securityPrivateKey = ConvertPemToPrivateKey(securityPrivateKeyPem);

                // If both keys are found, return the key pair
                if (securityPublicKey != null && securityPrivateKey != null)
                {
                    Log.Debug(LogEnum.C0712, 
                        args: new object[] { alias, securityPublicKeyPem.RemoveLineBreaks() });
                    keyPair = new AsymmetricCipherKeyPair(securityPublicKey, securityPrivateKey);
                }
                else
                {
                    // If either key is not found, generate a new key pair
                    keyPair = GenerateEcKeyPair();

                    securityPublicKey = keyPair.Public;
                    securityPrivateKey = keyPair.Private;
                    securityPublicKeyPem = ConvertPublicKeyToPem(keyPair.Public);
                    
                    // Save public key
                    securityDAO.SecurityData.AddKey(publicKeyAlias, securityPublicKeyPem);

                    // Save private key
                    securityDAO.SecurityData.AddKey(privateKeyAlias, ConvertPrivateKeyToPem(keyPair.Private));
                    
                    // Both keys are saved in one Save call so they are persisted together.
                    securityDAO.Save();
                    Log.Verify(LogEnum.C0711,
                        args: new object[] { alias, securityPublicKeyPem.RemoveLineBreaks() });
                }
            }

            return keyPair;
        }

        /// <summary>
        /// Encrypts the <paramref name="data"/> using the provided
        /// <paramref name="privateKeyAlias"/> and <paramref name="publicKeyAlias"/>, 
        /// expecting the private key to be locally accessible through secure storage 
        /// and the public key to be locally accessible as an X.509 certificate.
        /// </summary>
        /// <param name="privateKeyAlias"></param>
        /// <param name="publicKeyAlias"></param>
        /// <param name="data">data to encrypt in its entirety</param>
        /// <returns>Encrypted data in its entirety.</returns>
        public EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data)
        {
            // A 32-byte seed is generated per call and returned, because the receiver needs it to
            // rebuild the same key.
            var randomSeed = GenerateEcRandomSeed(32);
            var key = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);
            var result = new byte[data.Length][];
            // Each item gets its own random 12-byte IV under the shared key, so items can be
            // decrypted independently.
            for (var i = 0; i < data.Length; i++)
            {
                // 96 bit random nonce
                var iv = GenerateEcIV(96);

                AeadParameters parameters =
                    new AeadParameters(new KeyParameter(key), 128, iv, associatedText: null);

                var cipher = new GcmBlockCipher(new AesEngine());
                cipher.Init(true, parameters);

                var data1 = data[i];
                var cipherText = new byte[cipher.GetOutputSize(data1.Length)];
                var len = cipher.ProcessBytes(data1, 0, data1.Length, cipherText, 0);
                cipher.DoFinal(cipherText, len);

                // iv + cytpeText
                cipherText = iv.Concat(cipherText).ToArray();
                result[i] = cipherText;
            }

            return new EcEncryptionResult(randomSeed, result, key);
        }

        public byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData)
        {
            var key = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);
            // Must match the 96-bit IV written by EcEncrypt.
            const int IvSize = 12;
            var iv = new byte[IvSize];
            Array.Copy(encryptedData, 0, iv, 0, IvSize);

            AeadParameters parameters =
                new AeadParameters(new KeyParameter(key), 128, iv, associatedText: null);

            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, parameters);
            var cipherText = new byte[cipher.GetOutputSize(encryptedData.Length - IvSize)];
            var len = cipher.ProcessBytes(encryptedData, IvSize, encryptedData.Length - IvSize, cipherText, 0);
            // Throws on tag mismatch; unlike the AES helpers there is no catch here.
            cipher.DoFinal(cipherText, len);
            return cipherText;
        }

        public byte[] Sign(string alias, byte[] message)
        {
            // Signing under a new alias creates and stores a key pair first.
            var keyPair = RetreiveOrGenerateEcKeyPair(alias);

            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, keyPair.Private);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        public byte[] EcPrivateKey(string alias)
        {
            Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters privDet =
                RetreiveOrGenerateEcKeyPair(alias).Private as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters;
            // The scalar is returned unsigned and left-padded to the byte length of the curve order.
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((privDet.Parameters.N.BitLength + 7) / 8, privDet.D);
        }

        public string EcRawPublicKey(string alias)
        {
            ECPublicKeyParameters pubDet = (Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)RetreiveOrGenerateEcKeyPair(alias).Public;
            // Q.GetEncoded gives the point encoding of the public key, Base64-encoded.
            return Convert.ToBase64String(pubDet.Q.GetEncoded());
        }

        public string GetPrivateKeyAsString(string alias)
        {
            var privateKeyAlias = alias + PrivateKeySuffix;
            ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();

            // Returns the stored PEM text as is, or null when no pair exists for the alias.
            return securityDAO.SecurityData.GetKey(privateKeyAlias);
        }


        /// <summary>
        /// Generates a relationship key based on the private key retrieved from the key store
        /// and the public X.509 certificate.
        /// </summary>
        /// <param name="privateKeyAlias"></param>
        /// <param name="publicKeyAlias"></param>
        /// <param name="randomSeed">a random seed for this key</param>
        /// <returns>a 256 bit (32 byte) byte array relationship key</returns>
        private byte[] GenerateEcRelationshipKey
        (
            string privateKeyAlias,
            string publicKeyAlias,
            byte[] randomSeed
        )
        {
            // The local pair is created if missing; the peer certificate must already be stored
            // under publicKeyAlias.
            AsymmetricCipherKeyPair privateKeyPair = this.RetreiveOrGenerateEcKeyPair(privateKeyAlias);
            var certificate = RetrieveCertificateFromDAO(publicKeyAlias);
            return GenerateEcRelationshipKey(privateKeyPair.Private, certificate, randomSeed);
        }

        /// <summary>
        /// Retreive the Elliptical Curve key pair for the key alias 
        /// or generate a new key pair, persist it, and return it.
        /// </summary>
        /// <param name="alias">The alias used to lookup the key pair.</param>
        /// <returns>The elliptical curve key pair.</returns>
        private AsymmetricCipherKeyPair RetreiveOrGenerateEcKeyPair(string alias)
        {
            AsymmetricCipherKeyPair keyPair;

            // Lock to prevent concrurrent key creation
            lock (ecLock)
            {
                var publicKeyAlias = alias + PublicKeySuffix;
                var privateKeyAlias = alias + PrivateKeySuffix;

                ISecurityDAO securityDAO = Repository.Get<ISecurityDAO>();

                var securityPublicKeyPem = securityDAO.SecurityData.GetKey(publicKeyAlias);

                var securityPrivateKeyPem = securityDAO.SecurityData.GetKey(privateKeyAlias);

                var securityPublicKey = ConvertPemToPublicKey(securityPublicKeyPem);
                var securityPrivateKey = ConvertPemToPrivateKey(securityPrivateKeyPem);

                // If both keys are found, return the key pair
                if (securityPublicKey != null && securityPrivateKey != null)
                {
                    Log.Debug(LogEnum.C0712, 
                        args: new object[] { alias, securityPublicKeyPem.RemoveLineBreaks() });
                    keyPair = new AsymmetricCipherKeyPair(securityPublicKey, securityPrivateKey);
                }
                else
                {
                    // If either key is not found, generate a new key pair
                    keyPair = GenerateEcKeyPair();

                    securityPublicKey = keyPair.Public;
                    securityPrivateKey = keyPair.Private;
                    securityPublicKeyPem = ConvertPublicKeyToPem(keyPair.Public);
                    
                    // Save public key
                    securityDAO.SecurityData.AddKey(publicKeyAlias, securityPublicKeyPem);

                    // Save private key
                    securityDAO.SecurityData.AddKey(privateKeyAlias, ConvertPrivateKeyToPem(keyPair.Private));

                    securityDAO.Save();

                    Log.Verify(LogEnum.C0711,
                        args: new object[] { alias, securityPublicKeyPem.RemoveLineBreaks() });
                }
            }

            return keyPair;
        }

        /// <summary>
        /// Generate an elliptical curve key pair using NIST P-256 curve aka secp256r1 (X9.62 prime256v1) curve with a
        /// 256-bit key (the highest standard for NIST curves) with a trusted secure random key generator.
        /// </summary>
        /// <returns>The elliptical curve key pair.</returns>
        private AsymmetricCipherKeyPair GenerateEcKeyPair()
        {
            KeyGenerationParameters keyGenParameters =
                new KeyGenerationParameters(random: new SecureRandom(), strength: 256);
            var keyGen = new ECKeyPairGenerator();
            keyGen.Init(keyGenParameters);
            var keyPair = keyGen.GenerateKeyPair();

            return keyPair;
        }

        /// <summary>
        /// Convert the EC public key to a PEM formatted string.
        /// </summary>
        /// <param name="publicKey">The EC public key to convert.</param>
        /// <returns>A PEM formatted public key.</returns>
        private string ConvertPublicKeyToPem(AsymmetricKeyParameter publicKey)
        {
            using (var sw = new StringWriter())
            {
                SubjectPublicKeyInfo info = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
                var pemWriter = new PemWriter(sw);
                var ps1 = new Org.BouncyCastle.Utilities.IO.Pem.PemObject(type: "PUBLIC KEY", content: info.GetEncoded());
                pemWriter.WriteObject(ps1);
                // Flushed before reading the StringWriter so the whole PEM block is in the string.
                pemWriter.Writer.Flush();

                return sw.ToString();
            }
        }

        /// <summary>
        /// Convert the EC private key to a PEM formatted string.
        /// </summary>
        /// <param name="privateKey">The EC private key to convert.</param>
        /// <returns>A PEM formatted private key.</returns>
        private string ConvertPrivateKeyToPem(AsymmetricKeyParameter privateKey)
        {
            using (var sw = new StringWriter())
            {
                var pkcs8Gen = new Pkcs8Generator(privateKey);
                var pemWriter = new PemWriter(sw);
                pemWriter.WriteObject(pkcs8Gen.Generate());
                pemWriter.Writer.Flush();

                return sw.ToString();
            }
        }

        /// <summary>
        /// Convert a PEM formatted public key to an EC public key.
        /// </summary>
        /// <param name="pem">The PEM formatted public key to convert.</param>
        /// <returns>An EC public key.</returns>
        private AsymmetricKeyParameter ConvertPemToPublicKey(string pem)
        {
            if (string.IsNullOrEmpty(pem))
            {
                return null;
            }

            using (var reader = new StringReader(pem))
            {
                var pemObject = new PemReader(reader).ReadPemObject();
                // Expects a SubjectPublicKeyInfo block as written by ConvertPublicKeyToPem.
                var publicKey = PublicKeyFactory.CreateKey(pemObject.Content);

                return publicKey;
            }
        }

        /// <summary>
        /// Convert a PEM formatted private key to an EC private key.
        /// </summary>
        /// <param name="pem">The PEM formatted private key to convert.</param>
        /// <returns>An EC private key.</returns>
        private AsymmetricKeyParameter ConvertPemToPrivateKey(string pem)
        {
            if (string.IsNullOrEmpty(pem))
            {
                return null;
            }

            PemReader reader = new PemReader(new StringReader(pem));
            // Expects the PKCS#8 block written by ConvertPrivateKeyToPem.
            AsymmetricKeyParameter privateKey = PrivateKeyFactory.CreateKey(reader.ReadPemObject().Content);
            reader.Reader.Close();
            return privateKey;
        }

        /// <summary>
        /// Generates a random seed key for the relationship key.
        /// </summary>
        /// <param name="size">the size of the seed key to generate</param>
        /// <returns>a random seed key</returns>
        private byte[] GenerateEcRandomSeed(int size)
        {
            var randomSeed = new byte[size];
            new SecureRandom().NextBytes(randomSeed);
            return randomSeed;
        }

        /// <summary>
        /// Generates the relationship key used for encryption.
        /// </summary>
        /// <param name="ecPrivateKey">the private key</param>
        /// <param name="publicKeyCertificatePem">the public key X.509 certificate as a PEM formatted string</param>
        /// <param name="randomSeed">the random seed for the relationship key</param>
        /// <returns>The relationship key used for encryption or an empty array</returns>
        /// Per spec:
        /// AES256 Secret Key = SHA256( label || Private Key * Public Key || Random Seed )
        private byte[] GenerateEcRelationshipKey(
            AsymmetricKeyParameter ecPrivateKey,
            string publicKeyCertificatePem,
            byte[] randomSeed)
        {
            var agree = AgreementUtilities.GetBasicAgreement("ECDH");
            agree.Init(ecPrivateKey);

            var parser = new X509CertificateParser();
            var alicePublicKeyCertifiate =
                parser.ReadCertificate(System.Text.Encoding.ASCII.GetBytes(publicKeyCertificatePem));
            // Unsigned conversion drops leading zero bytes, so the secret may be shorter than 32
            // bytes.
            var sharedSecret = agree.CalculateAgreement(alicePublicKeyCertifiate.GetPublicKey()).ToByteArrayUnsigned();
            var normalizedSharedSecret = new byte[32];

            // Normalize - Should be 32 bytes AES Symmetric Key
            Array.Copy(sharedSecret, 0, normalizedSharedSecret, normalizedSharedSecret.Length - sharedSecret.Length,
                sharedSecret.Length);

            // Hash input is a fixed 4-byte label, then the 32-byte secret, then the seed; both
            // sides must use this exact order.
            var value = "AAAAAQ==".Base64Decode()
                .Concat(normalizedSharedSecret)
                .Concat(randomSeed)
                .ToArray();

            var hash = new byte[32];
            var digest = new Sha256Digest();
            digest.BlockUpdate(value, 0, value.Length);
            digest.DoFinal(hash, 0);

            return hash;
        }

        /// <summary>
        /// Generates a random nonce of the given bit size to be used as an initialization vector (IV).
        /// </summary>
        /// <remarks>
        /// While NIST does support smaller IV sizes than 96 bits, it has been
        /// recommended to use a small up to a 2^32 hard limit of messages are encrypted
        /// with any particular AES key.  There does not seem to be an upper bound on a
        /// single message encryption size.
        /// </remarks>
        /// <returns>An IV of the given bit size.</returns>
        private byte[] GenerateEcIV(int sizeInBits)
        {
            // Size in bits: 96 gives 12 bytes.
            var iv = new byte[sizeInBits / 8];
            new SecureRandom().NextBytes(iv);
            return iv;
        }
    }
}
