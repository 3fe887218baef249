// Part of the stand-in cloud (stubs/Cloud): the web API the app calls to identify the patient (validate)
// and to have an activation code sent (activationCode), answering from data/implants.json and data/patients.json.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cloud
{
    /// <summary>
    /// POST /api/validate and /api/activationCode, as the app's MerlinDotNet client calls them.
    /// </summary>
    public static class WebApi
    {
        /// <summary>
        /// What a patient's record allows, and what has happened since the cloud started.
        /// </summary>
        private class PatientState
        {
            public JsonObject Record;
            public int RequestsLeft;
            public int AttemptsLeft;
            public bool Locked;
            public string IssuedCode;
        }

        private static readonly Dictionary<int, PatientState> patients = Registration.ReadData("patients.json").AsArray()
            .Select(p => p.AsObject())
            .ToDictionary(p => (int)p["userRecordId"], p => new PatientState
            {
                Record = p,
                RequestsLeft = (int)p["activationCodeRequests"],
                AttemptsLeft = (int)p["codeAttempts"],
                Locked = (bool)p["locked"]
            });

        private static readonly JsonArray implants = Registration.ReadData("implants.json").AsArray();

        #region public methods
        /// <summary>
        /// Finds the implant by serial and its patient by date of birth (400 when either does not
        /// match). Without a code: credentials at once for a patient with no contacts, else whether
        /// a code can be sent. With a code: the credentials when it is the code last sent, else
        /// VFAL, and LOCK once the record's attempts are used up.
        /// </summary>
        public static async Task<IResult> Validate(HttpContext context, string deviceserial, string dob, string activationCode, string deviceType)
        {
            if (!IsAuthorized(context))
            {
                return Results.Unauthorized();
            }

            var header = await JsonNode.ParseAsync(context.Request.Body);
            var implant = implants.FirstOrDefault(i => string.Equals((string)i["serialNumber"], deviceserial, StringComparison.OrdinalIgnoreCase));
            if (implant == null || !patients.TryGetValue((int)implant["userRecordId"], out var patient) || (string)patient.Record["dateOfBirth"] != dob)
            {
                Console.WriteLine($"validate: no record for serial {deviceserial} and date of birth {dob}");
                return Results.BadRequest();
            }

            lock (patient)
            {
                var contacts = patient.Record["contacts"];
                if (patient.Locked)
                {
                    return Reply(patient, "LOCK", contacts);
                }

                if (string.IsNullOrEmpty(activationCode))
                {
                    if (contacts == null)
                    {
                        return Credentials(patient, implant, header, null);
                    }
                    return Reply(patient, patient.RequestsLeft > 0 ? "RNEX" : "REXH", contacts);
                }

                if (patient.IssuedCode != null && patient.IssuedCode == activationCode)
                {
                    patient.IssuedCode = null;
                    return Credentials(patient, implant, header, contacts);
                }

                patient.Locked = --patient.AttemptsLeft <= 0;
                Console.WriteLine($"validate: wrong code for patient {patient.Record["userRecordId"]}, {Math.Max(patient.AttemptsLeft, 0)} attempts left");
                return Reply(patient, patient.Locked ? "LOCK" : "VFAL", contacts);
            }
        }

        /// <summary>
        /// Sends a new code to the patient's chosen contact while the record allows requests, and
        /// answers RNEX while more remain, REXH once they are used up, LOCK when locked out.
        /// </summary>
        public static IResult ActivationCode(HttpContext context, string contactTypeKey, int userRecordId)
        {
            if (!IsAuthorized(context))
            {
                return Results.Unauthorized();
            }
            if (!patients.TryGetValue(userRecordId, out var patient))
            {
                return Results.BadRequest();
            }

            lock (patient)
            {
                var contacts = patient.Record["contacts"];
                string address = (string)contacts?[contactTypeKey ?? string.Empty];
                if (patient.Locked)
                {
                    return Reply(patient, "LOCK", contacts);
                }
                if (patient.RequestsLeft <= 0 || address == null)
                {
                    return Reply(patient, "REXH", contacts);
                }

                int length = (int)Registration.RemoteConfig(context.Request)["activationCodeLength"];
                patient.IssuedCode = string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
                patient.AttemptsLeft = (int)patient.Record["codeAttempts"];
                patient.RequestsLeft--;

                // The code "sent" to the contact is written where a tester reads it.
                string line = $"{DateTimeOffset.Now:u} to {address} ({contactTypeKey}): your activation code is {patient.IssuedCode}";
                Console.WriteLine("activationCode: " + line);
                Directory.CreateDirectory(TestPki.StateFolder);
                File.AppendAllLines(Path.Combine(TestPki.StateFolder, "outbox.txt"), new[] { line });

                return Reply(patient, patient.RequestsLeft > 0 ? "RNEX" : "REXH", contacts);
            }
        }
        #endregion

        #region private methods
        private static bool IsAuthorized(HttpContext context) =>
            context.Request.Headers.Authorization == "Bearer " + (string)Registration.Settings["publicToken"];

        private static IResult Reply(PatientState patient, string code, JsonNode contacts, JsonObject extra = null)
        {
            var reply = extra ?? new JsonObject();
            reply["userRecordId"] = (int)patient.Record["userRecordId"];
            reply["contacts"] = contacts?.DeepClone();
            reply["acValidationResponse"] = new JsonObject { ["code"] = code, ["message"] = code };
            return Results.Json(reply);
        }

        /// <summary>
        /// VSCC with the CA certificate and two certificates for the app's key (from the signing
        /// request in the header payload): its identity credential and the bond credential for this
        /// implant. The phone (by azureId) is recorded with the patient, implant and key.
        /// </summary>
        private static IResult Credentials(PatientState patient, JsonNode implant, JsonNode header, JsonNode contacts)
        {
            PublicKey appKey;
            try
            {
                appKey = SigningRequestKey(Convert.FromBase64String((string)header?["publicKey"]));
            }
            catch (Exception e) when (e is CryptographicException || e is AsnContentException || e is FormatException || e is ArgumentNullException)
            {
                Console.WriteLine("validate: the signing request is not valid: " + e.Message);
                return Results.BadRequest();
            }

            var pki = TestPki.SharedInstance;
            byte[] appPublicKey = TestPki.RawPublicKey(appKey.GetECDsaPublicKey());
            string serial = (string)implant["serialNumber"];
            int userRecordId = (int)patient.Record["userRecordId"];

            var device = Devices.SharedInstance.Find((string)header["azureId"]);
            if (device != null)
            {
                device.AppPublicKey = Convert.ToHexString(appPublicKey);
                device.UserRecordId = userRecordId;
                device.SerialNumber = serial;
                Devices.SharedInstance.Save();
            }

            Console.WriteLine($"validate: credentials for patient {userRecordId}, implant {serial}, phone {device?.AzureId}");

            return Reply(patient, "VSCC", contacts, new JsonObject
            {
                ["merlinAuthPublicKey"] = Base64Url(pki.CaCertificatePem),
                ["patientAppIdentityRecord"] = IdentityRecord(userRecordId, appKey),
                ["patientAppIMDCredentialRecord"] = BondCredentialRecord(userRecordId, serial, appKey),
                ["abbreviatedModelNumber"] = (string)implant["modelNumber"]
            });
        }

        /// <summary>
        /// The app's identity credential in a certificate for its key, base64url encoded as the app reads it.
        /// </summary>
        public static string IdentityRecord(int userRecordId, PublicKey appKey) => Base64Url(TestPki.SharedInstance.IssueCredentialCertificate(
            $"CN=PatientApp {userRecordId}", appKey, TestPki.PatientAppIdentityRecordOid, TestPki.SharedInstance.PatientAppIdentityCredential(TestPki.RawPublicKey(appKey.GetECDsaPublicKey()))));

        /// <summary>
        /// The bond credential for the implant in a certificate for the app's key, base64url encoded.
        /// </summary>
        public static string BondCredentialRecord(int userRecordId, string serial, PublicKey appKey) => Base64Url(TestPki.SharedInstance.IssueCredentialCertificate(
            $"CN=PatientApp {userRecordId} bond {serial}", appKey, TestPki.BondCredentialOid, TestPki.SharedInstance.BondCredential(serial, TestPki.RawPublicKey(appKey.GetECDsaPublicKey()))));

        /// <summary>
        /// The public key of a PKCS#10 signing request, once its signature checks out. The request is
        /// read by hand because the app's has no attributes field, which the framework's reader
        /// refuses.
        /// </summary>
        private static PublicKey SigningRequestKey(byte[] der)
        {
            var request = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            byte[] info = request.ReadEncodedValue().ToArray();
            request.ReadSequence();
            byte[] signature = request.ReadBitString(out _);

            var infoReader = new AsnReader(info, AsnEncodingRules.DER).ReadSequence();
            infoReader.ReadInteger();
            infoReader.ReadEncodedValue();
            var key = PublicKey.CreateFromSubjectPublicKeyInfo(infoReader.ReadEncodedValue().Span, out _);
            if (!key.GetECDsaPublicKey().VerifyData(info, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new CryptographicException("The request's signature does not match its key");
            }
            return key;
        }

        /// <summary>
        /// Base64 of the UTF-8 text with '+' and '/' replaced by '-' and '_', padding kept, as the
        /// app's Base64UrlSafeDecode reads it.
        /// </summary>
        private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).Replace('+', '-').Replace('/', '_');
        #endregion
    }
}
