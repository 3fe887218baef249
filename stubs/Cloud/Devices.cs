// Part of the stand-in cloud (stubs/Cloud): the phones it knows, as the registration function records them
// and the IoT hub authenticates them. Kept in state/devices.json so a phone stays known across restarts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Cloud
{
    /// <summary>
    /// One registered phone: its hub identity, what it told the registration function, what the web
    /// API learned at validation, and its twin's desired properties.
    /// </summary>
    public class Device
    {
        public string AzureId { get; set; }
        public string DeviceKey { get; set; }
        public string InstrumentationKey { get; set; }
        public JsonNode PhoneData { get; set; }
        /// <summary>The app's public key X‖Y (hex), from the signing request sent at validation.</summary>
        public string AppPublicKey { get; set; }
        public int UserRecordId { get; set; }
        public string SerialNumber { get; set; }
        public long TwinVersion { get; set; } = 1;
        public JsonObject Desired { get; set; } = new JsonObject();
    }

    /// <summary>
    /// The registered phones, by AzureId.
    /// </summary>
    public class Devices
    {
        private static readonly Lazy<Devices> instance = new Lazy<Devices>(() => new Devices(), LazyThreadSafetyMode.PublicationOnly);
        private readonly Dictionary<string, Device> devices;
        private readonly string path = Path.Combine(TestPki.StateFolder, "devices.json");

        public static Devices SharedInstance => instance.Value;

        private Devices()
        {
            devices = File.Exists(path)
                ? JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(path)).ToDictionary(d => d.AzureId)
                : new Dictionary<string, Device>();
        }

        /// <summary>
        /// The device with this id, or null.
        /// </summary>
        public Device Find(string azureId)
        {
            lock (devices)
            {
                return azureId != null && devices.TryGetValue(azureId, out var device) ? device : null;
            }
        }

        /// <summary>
        /// The known device with this id, or a new one with a new id and key.
        /// </summary>
        public Device FindOrCreate(string azureId)
        {
            lock (devices)
            {
                var device = Find(azureId);
                if (device == null)
                {
                    device = new Device
                    {
                        AzureId = Guid.NewGuid().ToString(),
                        DeviceKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                        InstrumentationKey = Guid.NewGuid().ToString()
                    };
                    devices[device.AzureId] = device;
                }
                return device;
            }
        }

        /// <summary>
        /// Writes every device to state/devices.json.
        /// </summary>
        public void Save()
        {
            lock (devices)
            {
                Directory.CreateDirectory(TestPki.StateFolder);
                File.WriteAllText(path, JsonSerializer.Serialize(devices.Values.ToList(), new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            }
        }

        /// <summary>
        /// True when the Authorization header holds a shared access signature made with the device's
        /// key: sr=host/devices/id, sig=HMAC-SHA256(key, sr + "\n" + se), se not past.
        /// </summary>
        public bool IsAuthorized(Device device, string authorization)
        {
            const string prefix = "SharedAccessSignature ";
            if (device == null || authorization == null || !authorization.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            var fields = authorization.Substring(prefix.Length).Split('&')
                                      .Select(f => f.Split('=', 2))
                                      .Where(f => f.Length == 2)
                                      .ToDictionary(f => f[0], f => Uri.UnescapeDataString(f[1]));
            if (!fields.TryGetValue("sr", out var resource) || !fields.TryGetValue("sig", out var signature) || !fields.TryGetValue("se", out var expiry)
                || !resource.EndsWith("/devices/" + device.AzureId, StringComparison.Ordinal)
                || !long.TryParse(expiry, out var seconds) || DateTimeOffset.FromUnixTimeSeconds(seconds) < DateTimeOffset.UtcNow)
            {
                return false;
            }

            using var hmac = new HMACSHA256(Convert.FromBase64String(device.DeviceKey));
            var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry));
            return CryptographicOperations.FixedTimeEquals(expected, Convert.FromBase64String(signature));
        }
    }
}
