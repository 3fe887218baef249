using System;
using System.IO;
using System.Linq;
using System.Text;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
using Log = Cytebex.Services.Platform.Logging.Log;
using LogEnum = Cytebex.Services.Platform.Logging.LogEnum;
using PemReader = Org.BouncyCastle.OpenSsl.PemReader;
using PemWriter = Org.BouncyCastle.OpenSsl.PemWriter;

namespace Cytebex.Services.Platform.Security
{
	public partial class Security
	{
		/// <summary>
		/// Appended to the caller's alias to store the two halves of an EC key pair as separate
		/// entries.
		/// </summary>
		public const string PublicKeySuffix = "#Public";
		public const string PrivateKeySuffix = "#Private";
		internal const string CytebexDirName = "CN=Cytebex";
		private readonly object ecLock = new ();

		/// <summary>
		/// Generate a PKCS#10 certificate signing request using ECDSA and SHA256.
		/// </summary>
		/// <param name="alias">Unique identifier for the key pair. System adds suffixes for public and private components.</param>
		/// <returns>A Base64 encoding of the PKCS#10 DER certificate signing request.</returns>
		public string KeyPairPkcs10(string alias)
		{
			// Generate EC key pair
			var keyPair = RetreiveOrGenerateEcKeyPair(alias);

			// Create certificate signing parameters
			var signatureFactory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.Id, keyPair.Private);
			// Every signing request uses this same subject name.
			var name = new X509Name(CytebexDirName);

			// Generate PKSC10 sequence and get the DER encoding of the PKCS#10 certificate signing request.
			var pkcs10CertificationRequest = new Pkcs10CertificationRequest(signatureFactory, name, keyPair.Public, null).GetDerEncoded();

			// Encode certificate and return as Base64 string.
			return pkcs10CertificationRequest.Base64Encode();
		}

		public EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data)
		{
			// 32 random bytes are mixed into the key, so each call gets a fresh relationship key;
			// the caller must pass this seed to EcDecrypt.
			var randomSeed = GenerateEcRandomSeed(Constants.EcRandomSeedSize);
			var ecRelationshipKey = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);

			var dataArrays = new byte[data.Length][];

			for (int i = 0; i < data.Length; i++)
			{
				// 12 * 8 = 96 bits, giving the 12-byte IV that EcDecrypt reads back.
				var iv = GenerateEcIV(12 * 8);
				var kp = new KeyParameter(ecRelationshipKey);
				// No associated data is used, so the decrypt side also passes null.
				var cipherParameters = new AeadParameters(kp, Constants.EcMacBitSize, iv, null);

				var engine = new AesEngine();
				var gcm = new GcmBlockCipher(engine);
				gcm.Init(true, cipherParameters);

				// Perform the actual encryption.
				var dataArray = data[i];
				var encryptedBytes = new byte[gcm.GetOutputSize(dataArray.Length)];
				var retLen = gcm.ProcessBytes(dataArray, 0, dataArray.Length, encryptedBytes, 0);
				gcm.DoFinal(encryptedBytes, retLen);

				// Must prepend IV.
				encryptedBytes = iv.Concat(encryptedBytes).ToArray();
				dataArrays[i] = encryptedBytes;
			}

			var result = new EcEncryptionResult(randomSeed, dataArrays, ecRelationshipKey);
			return result;
		}

		public byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData)
		{
			var ecRelationshipKey = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);

			// Retreive common parameters used to create ciphertext/mac during encryption.
			var iv = new byte[12];
			// Assumes the layout from EcEncrypt: the first 12 bytes are the IV.
			Array.Copy(encryptedData, 0, iv, 0, 12);
			var kp = new KeyParameter(ecRelationshipKey);
			var cipherParameters = new AeadParameters(kp, Constants.EcMacBitSize, iv, null);

			// Decrypt cipher text
			var engine = new AesEngine();
			var gcm = new GcmBlockCipher(engine);
			gcm.Init(false, cipherParameters);

			// Perform the actual decryption.
			var decryptedBytes = new byte[gcm.GetOutputSize(encryptedData.Length - iv.Length)];
			var length = gcm.ProcessBytes(encryptedData, iv.Length, encryptedData.Length - iv.Length, decryptedBytes, 0);
			// Throws if the tag does not match, for example when the seed or peer certificate
			// differs from the one used to encrypt.
			gcm.DoFinal(decryptedBytes, length);

			return decryptedBytes;
		}

		public byte[] Sign(string alias, byte[] message)
		{
			// Generate EC key pair
			var keyPair = RetreiveOrGenerateEcKeyPair(alias);

			var signature = SignerUtilities.GetSigner("SHA-256withECDSA");
			// The cast assumes the stored private key is an EC key.
			signature.Init(true, (Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)keyPair.Private);
			signature.BlockUpdate(message, 0, message.Length);
			return signature.GenerateSignature();
		}

		public bool VerifySignature(string certificatePem, byte[] message, byte[] signature)
		{
			// https://stackoverflow.com/questions/48338061/how-to-integrate-an-adfs-token-with-bouncy-castle-in-order-to-decrypt-the-token
			var decoded = Asn1Object.FromByteArray(signature) as DerSequence;
			var r = (decoded[0] as DerInteger).PositiveValue;
			var s = (decoded[1] as DerInteger).PositiveValue;

			// https://stackoverflow.com/questions/13485967/c-sharp-ecdsa-signature-verification-doesnt-work
			var cert = new X509CertificateParser().ReadCertificate(Encoding.ASCII.GetBytes(certificatePem));

			var signer = new ECDsaSigner();
			signer.Init(false, cert.GetPublicKey());

			var sha256 = new Sha256Digest();
			byte[] hash = new byte[sha256.GetDigestSize()];

			var m = message;
			sha256.BlockUpdate(m, 0, m.Length);
			sha256.DoFinal(hash, 0);

			// The message is hashed with SHA-256 here, matching the SHA-256withECDSA used by Sign.
			return signer.VerifySignature(hash, r, s);
		}

		/// <summary>
		/// Return the BigEndian byte array of the private key stored under the alias.
		/// </summary>
		/// <param name="alias"></param>
		/// <returns></returns>
		public byte[] EcPrivateKey(string alias)
		{
			// Generate EC key pair
			var keyPair = RetreiveOrGenerateEcKeyPair(alias);
			var priv = keyPair.Private as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters;
			// The scalar is returned unsigned and left-padded to the byte length of the curve order.
			return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray((priv.Parameters.N.BitLength + 7) / 8, priv.D);
		}

		/// <summary>
		/// Get the public key of the EC key pair and returns a Base64 encoded string of the raw byte format.
		/// The ECPublicKeyParameters are a EC Point and contain the (x, y) coordinates.
		/// </summary>
		/// <param name="alias"></param>
		/// <returns></returns>
		public string EcRawPublicKey(string alias)
		{
			// Generate EC key pair
			var keyPair = RetreiveOrGenerateEcKeyPair(alias);
			// GetEncoded gives the point bytes, which are then Base64 encoded.
			return System.Convert.ToBase64String(((Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)keyPair.Public).Q.GetEncoded());
		}

		/// <summary>
		/// Generate a key to use for an encryption relationship with the peer by doing one EC agreement and a hash.
		/// </summary>
		/// <param name="privateKeyAlias"></param>
		/// <param name="publicKeyAlias"></param>
		/// <param name="randomSeed"></param>
		/// <returns></returns>
		private byte[] GenerateEcRelationshipKey(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed)
		{
			var keyPair = RetreiveOrGenerateEcKeyPair(privateKeyAlias);
			var publicKeyCertificate = RetrieveCertificateFromDAO(publicKeyAlias);

			return GenerateEcRelationshipKey(keyPair.Private, publicKeyCertificate, randomSeed);
		}

		private AsymmetricCipherKeyPair RetreiveOrGenerateEcKeyPair(string alias)
		{
			AsymmetricCipherKeyPair keyPair;
			// Read, generate and save run under one lock so two callers never create different key
			// pairs for the same alias.
			lock (ecLock)
			{
				var publicKeyAlias = alias + PublicKeySuffix;
				var privateKeyAlias = alias + PrivateKeySuffix;
				var securityDAO = Repository.Get<Data.ISecurityDAO>();

				var publicKeyString = securityDAO.SecurityData.GetKey(publicKeyAlias);
				var privateKeyString = securityDAO.SecurityData.GetKey(privateKeyAlias);

				var publicKey = ConvertPemToPublicKey(publicKeyString);
				var privateKey = ConvertPemToPrivateKey(privateKeyString);

				// If either half is missing the pair is replaced, so the old public key and any
				// signing request built from it stop matching.
				if (publicKey == null || privateKey == null)
				{
					keyPair = GenerateEcKeyPair();
					publicKey = keyPair.Public;
					privateKey = keyPair.Private;

					publicKeyString = ConvertPublicKeyToPem(keyPair.Public);
					securityDAO.SecurityData.AddKey(publicKeyAlias, publicKeyString);
					securityDAO.SecurityData.AddKey(privateKeyAlias, ConvertPrivateKeyToPem(keyPair.Private));
					// Both halves are saved together in one Save call.
					securityDAO.Save();
					Log.Verify(LogEnum.C0711, null, args: new object[] { alias, publicKeyString.RemoveLineBreaks() });
				}
				else
				{
					Log.Debug(LogEnum.C0712, null, args: new object[] { alias, publicKeyString.RemoveLineBreaks() });
					keyPair = new AsymmetricCipherKeyPair(publicKey, privateKey);
				}
			}

			return keyPair;
		}

		private AsymmetricCipherKeyPair GenerateEcKeyPair()
		{
			var random = new SecureRandom();
			// A 256-bit size is passed to the generator with no named curve.
			var kgp = new KeyGenerationParameters(random, 256);
			var keyGen = new ECKeyPairGenerator();
			keyGen.Init(kgp);
			return keyGen.GenerateKeyPair();
		}

		private string ConvertPublicKeyToPem(AsymmetricKeyParameter publicKey)
		{
			using var textWriter = new StringWriter();
			var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
			var pemWriter = new PemWriter(textWriter);
			var pemObject = new PemObject("PUBLIC KEY", publicKeyInfo.GetEncoded());
			pemWriter.WriteObject(pemObject);
			// Flush so the PEM text is in the StringWriter before it is read.
			pemWriter.Writer.Flush();
			return textWriter.ToString();
		}

		private string ConvertPrivateKeyToPem(AsymmetricKeyParameter privateKey)
		{
			using var textWriter = new StringWriter();
			var pkcs8Generator = new Pkcs8Generator(privateKey);
			var pemWriter = new PemWriter(textWriter);
			pemWriter.WriteObject(pkcs8Generator.Generate());
			pemWriter.Writer.Flush();
			return textWriter.ToString();
		}

		private AsymmetricKeyParameter ConvertPemToPublicKey(string pem)
		{
			if (String.IsNullOrEmpty(pem))
			{
				return null;
			}

			using (var stringReader = new StringReader(pem))
			{
				var pemReader = new PemReader(stringReader);
				return PublicKeyFactory.CreateKey(pemReader.ReadPemObject().Content);
			}
		}

		private AsymmetricKeyParameter ConvertPemToPrivateKey(string pem)
		{
			if (String.IsNullOrEmpty(pem))
			{
				return null;
			}

			var pemReader = new PemReader(new StringReader(pem));
			var privateKey = PrivateKeyFactory.CreateKey(pemReader.ReadPemObject().Content);
			pemReader.Reader.Close();
			return privateKey;
		}

		private byte[] GenerateEcRandomSeed(int size)
		{
			byte[] result = new byte[size];
			SecureRandom srnd = new SecureRandom();
			srnd.NextBytes(result);
			return result;
		}

		/// <summary>
		/// Generates a key to use for an encryption relationship with the peer by doing one EC agreement and a hash.
		/// </summary>
		/// <param name="ecPrivateKey"></param>
		/// <param name="publicKeyCertificatePem"></param>
		/// <param name="randomSeed"></param>
		/// <returns></returns>
		private byte[] GenerateEcRelationshipKey(AsymmetricKeyParameter ecPrivateKey, string publicKeyCertificatePem, byte[] randomSeed)
		{
			var agreement = AgreementUtilities.GetBasicAgreement("ECDH");
			agreement.Init(ecPrivateKey);

			var publicKeyParser = new X509CertificateParser();
			var publicKeyCertificate = publicKeyParser.ReadCertificate(Encoding.ASCII.GetBytes(publicKeyCertificatePem));

			var result = agreement.CalculateAgreement(publicKeyCertificate.GetPublicKey());
			// The unsigned form drops leading zeros, so it can be shorter than 32 bytes.
			var sharedSecret = result.ToByteArrayUnsigned();

			var sharedSecretPadded = new byte[32];
			// Left-pads with zeros to 32 bytes so both peers hash the same input; a secret of 31
			// bytes goes to offsets 1 to 31.
			Array.Copy(sharedSecret, 0, sharedSecretPadded, sharedSecretPadded.Length - sharedSecret.Length, sharedSecret.Length);

			var counter = "AAAAAQ==".Base64Decode();
			// Hash input is counter, then the 32-byte shared secret, then the seed; the order must
			// match on both peers.
			var relationArray = counter.Concat(sharedSecretPadded).Concat(randomSeed).ToArray();

			var relationshipKey = new byte[32];
			var digest = new Sha256Digest();
			digest.BlockUpdate(relationArray, 0, relationArray.Length);
			// SHA-256 gives the 32-byte AES-256 key.
			digest.DoFinal(relationshipKey, 0);

			return relationshipKey;
		}

		private byte[] GenerateEcIV(int sizeInBits)
		{
			byte[] iv = new byte[sizeInBits / 8];
			var random = new SecureRandom();
			random.NextBytes(iv);
			return iv;
		}
	}
}
