// Part of the stand-in cloud (stubs/Cloud): its test certificate authority and the implants' identities,
// made at first start in stubs/Cloud/state/identity.json. The implant stand-in compiles this file too
// (<Compile Include="../Cloud/TestPki.cs" />) and reads the same file; FORMATS.md beside it gives the format.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Cloud
{
    /// <summary>
    /// The test CA (P-256) and, for each implant in data/implants.json, its key pair and signed
    /// identity record. Everything is made once and kept in state/identity.json.
    /// </summary>
    public class TestPki
    {
        #region constants
        /// <summary>Extension of the app identity certificate that holds the app's identity credential.</summary>
        public const string PatientAppIdentityRecordOid = "1.3.6.1.4.1.12514.20.2.4.11";

        /// <summary>Extension of the bond certificate that holds the bond credential.</summary>
        public const string BondCredentialOid = "1.3.6.1.4.1.12514.20.2.4.12";

        /// <summary>Provisioning phase written into new implant identity records.</summary>
        public const byte ImdRecordPhase = 2;
        #endregion

        private static readonly Lazy<TestPki> instance = new Lazy<TestPki>(() => new TestPki(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The identity kept in state/identity.json, made there on first use.
        /// </summary>
        public static TestPki SharedInstance => instance.Value;

        #region properties
        /// <summary>The folder of this source file, stubs/Cloud.</summary>
        public static string CloudFolder { get; } = SourceFolder();

        /// <summary>stubs/Cloud/state: what the cloud makes and keeps at run time.</summary>
        public static string StateFolder => Path.Combine(CloudFolder, "state");

        /// <summary>The CA certificate, PEM.</summary>
        public string CaCertificatePem { get; private set; }

        /// <summary>The CA key.</summary>
        public ECDsa CaKey { get; private set; }

        /// <summary>The implants' identities, by serial number.</summary>
        public Dictionary<string, ImplantIdentity> Implants { get; } = new Dictionary<string, ImplantIdentity>(StringComparer.OrdinalIgnoreCase);
        #endregion

        private TestPki()
        {
            string path = Path.Combine(StateFolder, "identity.json");
            JsonObject file = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
            bool changed = !file.ContainsKey("caCertificate");

            CaKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            if (changed)
            {
                var request = new CertificateRequest("CN=Local Test CA", CaKey, HashAlgorithmName.SHA256);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, true));
                using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
                file["caCertificate"] = certificate.ExportCertificatePem();
                file["caPrivateKey"] = CaKey.ExportPkcs8PrivateKeyPem();
            }
            else
            {
                CaKey.ImportFromPem((string)file["caPrivateKey"]);
            }
            CaCertificatePem = (string)file["caCertificate"];

            if (file["implants"] is not JsonArray implants)
            {
                implants = new JsonArray();
                file["implants"] = implants;
            }
            foreach (var node in implants)
            {
                var identity = ImplantIdentity.FromJson(node.AsObject());
                Implants[identity.SerialNumber] = identity;
            }

            // Every implant of the records gets an identity the first time it is seen.
            var records = JsonNode.Parse(File.ReadAllText(Path.Combine(CloudFolder, "data", "implants.json"))).AsArray();
            foreach (var record in records)
            {
                string serial = (string)record["serialNumber"];
                if (!Implants.ContainsKey(serial))
                {
                    var identity = NewImplantIdentity(serial, (string)record["modelNumber"]);
                    Implants[serial] = identity;
                    implants.Add(identity.ToJson());
                    changed = true;
                }
            }

            if (changed)
            {
                Directory.CreateDirectory(StateFolder);
                File.WriteAllText(path, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
        }

        #region public methods
        /// <summary>
        /// Signs with the CA as Security.VerifySignature checks: ECDSA P-256 over SHA-256 of the
        /// message, DER encoded.
        /// </summary>
        public byte[] SignDer(byte[] message) => CaKey.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        /// <summary>
        /// Signs with the CA for the binary records: ECDSA P-256 over SHA-256, r‖s (64 bytes).
        /// </summary>
        public byte[] SignRaw(byte[] message) => CaKey.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        /// <summary>
        /// The app's identity credential: its public key X‖Y (64) then the CA's signature r‖s (64)
        /// over those 64 bytes.
        /// </summary>
        public byte[] PatientAppIdentityCredential(byte[] appPublicKey) => appPublicKey.Concat(SignRaw(appPublicKey)).ToArray();

        /// <summary>
        /// The bond credential for one implant: serial length (1), serial (ASCII), the app's public
        /// key X‖Y (64), then the CA's signature r‖s (64) over everything before it.
        /// </summary>
        public byte[] BondCredential(string serialNumber, byte[] appPublicKey)
        {
            byte[] serial = Encoding.ASCII.GetBytes(serialNumber);
            byte[] signed = new[] { (byte)serial.Length }.Concat(serial).Concat(appPublicKey).ToArray();
            return signed.Concat(SignRaw(signed)).ToArray();
        }

        /// <summary>
        /// A PEM certificate for the app's key, issued by the CA, carrying credential as a DER OCTET
        /// STRING in the extension named by oid.
        /// </summary>
        public string IssueCredentialCertificate(string subject, PublicKey appKey, string oid, byte[] credential)
        {
            var request = new CertificateRequest(new X500DistinguishedName(subject), appKey, HashAlgorithmName.SHA256);
            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteOctetString(credential);
            request.CertificateExtensions.Add(new X509Extension(new Oid(oid), writer.Encode(), false));

            using var ca = X509Certificate2.CreateFromPem(CaCertificatePem);
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7F;
            using var certificate = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(CaKey),
                                                   DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5), serial);
            return certificate.ExportCertificatePem();
        }

        /// <summary>
        /// A P-256 public key as the 64-byte point X‖Y.
        /// </summary>
        public static byte[] RawPublicKey(ECAlgorithm key)
        {
            var parameters = key.ExportParameters(false);
            return parameters.Q.X.Concat(parameters.Q.Y).ToArray();
        }
        #endregion

        #region private methods
        /// <summary>
        /// A new implant key pair and its identity record: phase (1), public key X‖Y (64), random
        /// number (16), then the CA's signature r‖s (64) over everything before it.
        /// </summary>
        private ImplantIdentity NewImplantIdentity(string serialNumber, string modelNumber)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] publicKey = RawPublicKey(key);
            byte[] randomNumber = RandomNumberGenerator.GetBytes(16);
            byte[] signed = new[] { ImdRecordPhase }.Concat(publicKey).Concat(randomNumber).ToArray();

            return new ImplantIdentity
            {
                SerialNumber = serialNumber,
                ModelNumber = modelNumber,
                PrivateKeyPem = key.ExportPkcs8PrivateKeyPem(),
                PublicKey = publicKey,
                RandomNumber = randomNumber,
                IdentityRecord = signed.Concat(SignRaw(signed)).ToArray()
            };
        }

        private static string SourceFolder([CallerFilePath] string path = null) => Path.GetDirectoryName(path);
        #endregion
    }

    /// <summary>
    /// One implant's identity: its P-256 key pair and the identity record the CA signed.
    /// </summary>
    public class ImplantIdentity
    {
        /// <summary>Serial number, as the patient types it.</summary>
        public string SerialNumber { get; set; }

        /// <summary>Abbreviated model number.</summary>
        public string ModelNumber { get; set; }

        /// <summary>Private key, PKCS#8 PEM.</summary>
        public string PrivateKeyPem { get; set; }

        /// <summary>Public key X‖Y, 64 bytes.</summary>
        public byte[] PublicKey { get; set; }

        /// <summary>Random number of the identity record, 16 bytes.</summary>
        public byte[] RandomNumber { get; set; }

        /// <summary>The signed identity record the implant sends when the app names its role.</summary>
        public byte[] IdentityRecord { get; set; }

        internal JsonObject ToJson() => new JsonObject
        {
            ["serialNumber"] = SerialNumber,
            ["modelNumber"] = ModelNumber,
            ["privateKey"] = PrivateKeyPem,
            ["publicKey"] = Convert.ToHexString(PublicKey),
            ["randomNumber"] = Convert.ToHexString(RandomNumber),
            ["identityRecord"] = Convert.ToHexString(IdentityRecord)
        };

        internal static ImplantIdentity FromJson(JsonObject json) => new ImplantIdentity
        {
            SerialNumber = (string)json["serialNumber"],
            ModelNumber = (string)json["modelNumber"],
            PrivateKeyPem = (string)json["privateKey"],
            PublicKey = Convert.FromHexString((string)json["publicKey"]),
            RandomNumber = Convert.FromHexString((string)json["randomNumber"]),
            IdentityRecord = Convert.FromHexString((string)json["identityRecord"])
        };
    }
}
