// Part of the stand-in cloud (stubs/Cloud): the back end behind the IoT hub. It keeps every message a phone
// sends, checks its signature with the app key the phone gave at validation, and answers as the app expects:
// after a successful imdBondingStatus the signed profiles (data/profiles.json) and scripts (data/scripts.json),
// after the last part of a session record, once the record decrypts and its hash matches, the signed receipt.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Cloud
{
    /// <summary>
    /// What the back end does with the device-to-cloud messages.
    /// </summary>
    public static class Backend
    {
        private static readonly Dictionary<string, SortedDictionary<int, byte[]>> sessionRecordParts = new Dictionary<string, SortedDictionary<int, byte[]>>();

        #region public methods
        /// <summary>
        /// Where the device's messages are kept.
        /// </summary>
        public static string MessagesPath(string azureId) => Path.Combine(TestPki.StateFolder, "messages", Path.GetFileName(azureId) + ".jsonl");

        /// <summary>
        /// Keeps the message {encodedContent, signature, ...} with its decoded content and whether its
        /// signature holds (null while the app's key is unknown), then answers it.
        /// </summary>
        public static void Receive(Device device, string body, Dictionary<string, string> properties)
        {
            JsonObject message = null;
            JsonObject content = null;
            bool? verified = null;
            try
            {
                message = JsonNode.Parse(body).AsObject();
                string encoded = (string)message["encodedContent"];
                content = JsonNode.Parse(Convert.FromBase64String(encoded)).AsObject();
                if (device.AppPublicKey != null)
                {
                    // The last part of a session record is signed in signaturePartial; its signature
                    // covers the whole record.
                    string signature = (string)(message["signaturePartial"] ?? message["signature"]);
                    verified = VerifyAppSignature(device, Encoding.UTF8.GetBytes(encoded), Convert.FromBase64String(signature));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"hub: message from {device.AzureId} is not a signed app message: {e.Message}");
            }

            string type = (string)content?["type"];
            Directory.CreateDirectory(Path.GetDirectoryName(MessagesPath(device.AzureId)));
            var kept = new JsonObject
            {
                ["received"] = DateTimeOffset.UtcNow.ToString("o"),
                ["type"] = type,
                ["verified"] = verified,
                ["properties"] = new JsonObject(properties.Select(p => KeyValuePair.Create(p.Key, (JsonNode)p.Value))),
                ["content"] = content?.DeepClone(),
                ["message"] = message?.DeepClone() ?? (JsonNode)body
            };
            lock (sessionRecordParts)
            {
                File.AppendAllLines(MessagesPath(device.AzureId), new[] { kept.ToJsonString() });
            }
            Console.WriteLine($"hub: {type ?? "message"} from {device.AzureId}, signature {(verified == null ? "not checked" : verified == true ? "valid" : "INVALID")}"
                              + (content?["resultDescription"] is JsonNode result ? $", {result}" : string.Empty));

            if (content == null || verified == false)
            {
                return;
            }
            switch (type)
            {
                case "imdBondingStatus":
                    if ((string)content["resultDescription"] == "Success")
                    {
                        SendProfilesAndScripts(device, (string)content["signedIMDPublicKey"]);
                    }
                    break;
                case "sessionRecordPayload":
                    ReceiveSessionRecordPart(device, content, message);
                    break;
            }
        }

        /// <summary>
        /// POST /devices/{id}/send/{type}: the back end makes, signs and sends a message of its own to the
        /// phone: profileUpdate (the profiles again; with ?clearDataAndReset=true its system profile asks the
        /// phone to clear its data and forget the implant; a body {"&lt;id&gt;": {field: value}} changes those
        /// fields of the profiles it names, as a clinic changes a schedule), scriptUpdate (the scripts again),
        /// and for a phone that validated, relationshipRefresh (a new bond credential for its implant) and
        /// patientAppIdentityRecordRefresh (a new identity record).
        /// </summary>
        public static IResult Send(string id, string type, bool clearDataAndReset = false, JsonObject changes = null)
        {
            var device = Devices.SharedInstance.Find(id);
            if (device == null)
            {
                return Results.NotFound();
            }
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var appKey = device.AppPublicKey == null ? null : new PublicKey(ECDsa.Create(AppKeyParameters(device)));
            switch (type)
            {
                case "profileUpdate":
                    SendProfiles(device, clearDataAndReset, changes);
                    break;
                case "scriptUpdate":
                    SendScripts(device);
                    break;
                case "relationshipRefresh" when appKey != null:
                    SendSigned(device, type, Encoding.UTF8.GetBytes(new JsonObject { ["ts"] = ts, ["patientAppIMDCredentialRecord"] = WebApi.BondCredentialRecord(device.UserRecordId, device.SerialNumber, appKey) }.ToJsonString()), null);
                    break;
                case "patientAppIdentityRecordRefresh" when appKey != null:
                    SendSigned(device, type, Encoding.UTF8.GetBytes(new JsonObject { ["ts"] = ts, ["patientAppIdentityRecord"] = WebApi.IdentityRecord(device.UserRecordId, appKey) }.ToJsonString()), null);
                    break;
                default:
                    return Results.BadRequest();
            }
            return Results.Accepted();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Once the phone reports a bond with an implant the CA knows, sends it the profiles and the
        /// scripts, each signed by the CA over its decoded encodedContent.
        /// </summary>
        private static void SendProfilesAndScripts(Device device, string signedImdPublicKey)
        {
            byte[] record = signedImdPublicKey == null ? new byte[0] : Convert.FromBase64String(signedImdPublicKey.Replace('-', '+').Replace('_', '/'));
            var implant = TestPki.SharedInstance.Implants.Values.FirstOrDefault(i => Contains(record, i.PublicKey));
            if (implant == null)
            {
                Console.WriteLine($"hub: {device.AzureId} reports a bond with an implant the CA does not know; no profiles sent");
                return;
            }

            SendProfiles(device);
            SendScripts(device);
            Console.WriteLine($"hub: profiles and scripts for implant {implant.SerialNumber} sent to {device.AzureId}");
        }

        private static void SendProfiles(Device device, bool clearDataAndReset = false, JsonObject changes = null)
        {
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var data = Registration.ReadData("profiles.json").AsArray();
            data.First(p => (int)p["id"] == 100)["content"]["clearDataAndReset"] = clearDataAndReset;
            foreach (var (id, fields) in changes ?? new JsonObject())
            {
                foreach (var (name, value) in fields.AsObject())
                {
                    data.First(p => p["id"].ToString() == id)["content"][name] = value?.DeepClone();
                }
            }
            var profiles = new JsonArray(data
                .Select(p => (JsonNode)new JsonObject { ["id"] = (int)p["id"], ["content"] = p["content"].ToJsonString() }).ToArray());
            byte[] profileUpdate = Encoding.UTF8.GetBytes(new JsonObject { ["profiles"] = profiles, ["ts"] = ts }.ToJsonString());
            SendSigned(device, "profileUpdate", profileUpdate, ts);
        }

        private static void SendScripts(Device device)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var entry = archive.CreateEntry("scripts.json").Open())
            {
                byte[] scripts = File.ReadAllBytes(Path.Combine(TestPki.CloudFolder, "data", "scripts.json"));
                entry.Write(scripts, 0, scripts.Length);
            }
            SendSigned(device, "scriptUpdate", zip.ToArray(), null);
        }

        private static void SendSigned(Device device, string type, byte[] content, long? ts)
        {
            var body = new JsonObject
            {
                ["encodedContent"] = Convert.ToBase64String(content),
                ["signature"] = Convert.ToBase64String(TestPki.SharedInstance.SignDer(content)),
                ["cloudVerificationId"] = Guid.NewGuid().ToString()
            };
            if (ts != null)
            {
                body["ts"] = ts;
            }
            Hub.Enqueue(device.AzureId, Encoding.UTF8.GetBytes(body.ToJsonString()), new Dictionary<string, string> { ["type"] = type });
        }

        /// <summary>
        /// Gathers the parts of a session record. At the last one it joins the payload, opens the
        /// transmission key and payload hash (ECDH of the CA key and the app key, SHA-256 over
        /// 00000001 ‖ X ‖ randomSeed, AES-256-GCM), checks the hash, decrypts the record into
        /// state/records/&lt;recordId&gt;.zip and sends the receipt.
        /// </summary>
        private static void ReceiveSessionRecordPart(Device device, JsonObject content, JsonObject message)
        {
            string recordId = ((string)content["recordId"])?.Replace("partial_", string.Empty);
            byte[] encrypted;
            lock (sessionRecordParts)
            {
                string key = device.AzureId + "/" + recordId;
                if (!sessionRecordParts.TryGetValue(key, out var parts))
                {
                    parts = sessionRecordParts[key] = new SortedDictionary<int, byte[]>();
                }
                parts[(int)content["section"]] = Convert.FromBase64String((string)content["payload"]);
                if (!(bool)content["lastSection"] || message["signaturePartial"] == null)
                {
                    return;
                }
                sessionRecordParts.Remove(key);
                encrypted = parts.Values.SelectMany(p => p).ToArray();
            }

            try
            {
                byte[] relationshipKey = SessionKey(device, Convert.FromBase64String((string)content["randomSeed"]));
                byte[] aesKey = AesGcmDecrypt(relationshipKey, Convert.FromBase64String((string)content["transmissionKey"]));
                byte[] hash = AesGcmDecrypt(relationshipKey, Convert.FromBase64String((string)content["payloadHashValue"]));
                if (!SHA256.HashData(encrypted).SequenceEqual(hash))
                {
                    Console.WriteLine($"hub: session record {recordId} from {device.AzureId} does not match its hash; no receipt");
                    return;
                }

                string folder = Path.Combine(TestPki.StateFolder, "records");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(recordId) + ".zip"), AesGcmDecrypt(aesKey, encrypted));
            }
            catch (CryptographicException e)
            {
                Console.WriteLine($"hub: session record {recordId} from {device.AzureId} does not decrypt ({e.Message}); no receipt");
                return;
            }

            var receipt = new JsonObject
            {
                ["recordId"] = recordId,
                ["signature"] = Convert.ToBase64String(TestPki.SharedInstance.SignDer(Encoding.UTF8.GetBytes(recordId)))
            };
            Hub.Enqueue(device.AzureId, Encoding.UTF8.GetBytes(receipt.ToJsonString()), new Dictionary<string, string> { ["type"] = "sessionRecordReceipt" });
            Console.WriteLine($"hub: session record {recordId} from {device.AzureId} kept; receipt sent");
        }

        private static bool VerifyAppSignature(Device device, byte[] message, byte[] signature)
        {
            using var key = ECDsa.Create(AppKeyParameters(device));
            return key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }

        private static byte[] SessionKey(Device device, byte[] randomSeed)
        {
            using var ca = ECDiffieHellman.Create(TestPki.SharedInstance.CaKey.ExportParameters(true));
            using var app = ECDiffieHellman.Create(AppKeyParameters(device));
            return ca.DeriveKeyFromHash(app.PublicKey, HashAlgorithmName.SHA256, new byte[] { 0, 0, 0, 1 }, randomSeed);
        }

        private static ECParameters AppKeyParameters(Device device)
        {
            byte[] point = Convert.FromHexString(device.AppPublicKey);
            return new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = point[..32], Y = point[32..] } };
        }

        /// <summary>
        /// AES-GCM as the app's Security writes it: 12-byte IV, ciphertext, 16-byte tag.
        /// </summary>
        private static byte[] AesGcmDecrypt(byte[] key, byte[] data)
        {
            var plain = new byte[data.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(data[..12], data[12..^16], data[^16..], plain);
            return plain;
        }

        private static bool Contains(byte[] haystack, byte[] needle) =>
            Enumerable.Range(0, Math.Max(haystack.Length - needle.Length + 1, 0)).Any(i => haystack.AsSpan(i, needle.Length).SequenceEqual(needle));
        #endregion
    }
}
