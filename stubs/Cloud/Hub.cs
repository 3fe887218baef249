// Part of the stand-in cloud (stubs/Cloud): the IoT hub. It keeps each phone's device-to-cloud messages
// (state/messages/<azureId>.jsonl), holds its twin and queues its cloud-to-device messages, over the HTTP
// that stubs/AzureDevicesClient speaks. Backend.cs answers what the messages ask for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cloud
{
    /// <summary>
    /// The hub's endpoints: the device's side (authenticated with its shared access signature) and
    /// the back end's side (send a message, patch the twin, list what arrived).
    /// </summary>
    public static class Hub
    {
        /// <summary>
        /// A queued cloud-to-device message. It is handed out locked for a minute and goes away
        /// when the device completes it; an uncompleted one is handed out again.
        /// </summary>
        private class CloudToDeviceMessage
        {
            public byte[] Body;
            public Dictionary<string, string> Properties;
            public string LockToken;
            public DateTimeOffset LockedUntil;
        }

        private static readonly Dictionary<string, List<CloudToDeviceMessage>> queues = new Dictionary<string, List<CloudToDeviceMessage>>();
        private const string AppPropertyPrefix = "iothub-app-";

        #region device side
        /// <summary>
        /// Keeps a device-to-cloud message and hands it to the back end.
        /// </summary>
        public static async Task<IResult> ReceiveEvent(HttpContext context, string id)
        {
            var device = Authenticate(context, id);
            if (device == null)
            {
                return Results.Unauthorized();
            }

            var body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
            var properties = context.Request.Headers.Where(h => h.Key.StartsWith(AppPropertyPrefix, StringComparison.OrdinalIgnoreCase))
                                                    .ToDictionary(h => h.Key.Substring(AppPropertyPrefix.Length), h => h.Value.ToString());
            Backend.Receive(device, body, properties);
            return Results.NoContent();
        }

        /// <summary>
        /// The next message for the device, waiting up to wait seconds for one, or for the twin
        /// to move past the version the device knows. Every reply names the twin's version.
        /// </summary>
        public static async Task<IResult> NextCloudToDeviceMessage(HttpContext context, string id, int? wait, long? twinVersion)
        {
            var device = Authenticate(context, id);
            if (device == null)
            {
                return Results.Unauthorized();
            }

            var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(wait ?? 0, 0, 50));
            while (true)
            {
                context.Response.Headers["iothub-twin-version"] = device.TwinVersion.ToString();
                lock (queues)
                {
                    var message = Queue(id).FirstOrDefault(m => m.LockedUntil < DateTimeOffset.UtcNow);
                    if (message != null)
                    {
                        message.LockToken = Guid.NewGuid().ToString();
                        message.LockedUntil = DateTimeOffset.UtcNow.AddMinutes(1);
                        context.Response.Headers.ETag = $"\"{message.LockToken}\"";
                        foreach (var property in message.Properties)
                        {
                            context.Response.Headers[AppPropertyPrefix + property.Key] = property.Value;
                        }
                        return Results.Bytes(message.Body, "application/json; charset=utf-8");
                    }
                }
                if (DateTimeOffset.UtcNow >= until || (twinVersion.HasValue && twinVersion != device.TwinVersion) || context.RequestAborted.IsCancellationRequested)
                {
                    return Results.NoContent();
                }
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Removes a message the device has completed.
        /// </summary>
        public static IResult CompleteCloudToDeviceMessage(HttpContext context, string id, string lockToken)
        {
            if (Authenticate(context, id) == null)
            {
                return Results.Unauthorized();
            }
            lock (queues)
            {
                return Queue(id).RemoveAll(m => m.LockToken == lockToken) > 0 ? Results.NoContent() : Results.StatusCode(StatusCodes.Status412PreconditionFailed);
            }
        }

        /// <summary>
        /// The device's twin: its version and desired properties.
        /// </summary>
        public static IResult GetTwin(HttpContext context, string id)
        {
            var device = Authenticate(context, id);
            if (device == null)
            {
                return Results.Unauthorized();
            }
            return Results.Json(new JsonObject
            {
                ["deviceId"] = id,
                ["version"] = device.TwinVersion,
                ["properties"] = new JsonObject { ["desired"] = device.Desired.DeepClone(), ["reported"] = new JsonObject() }
            });
        }
        #endregion

        #region back end side
        /// <summary>
        /// Queues the request body for the device; each query parameter becomes a message property,
        /// for example ?type=contentUpdate.
        /// </summary>
        public static async Task<IResult> SendCloudToDeviceMessage(HttpContext context, string id)
        {
            if (Devices.SharedInstance.Find(id) == null)
            {
                return Results.NotFound();
            }
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            Enqueue(id, body.ToArray(), context.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()));
            return Results.Accepted();
        }

        /// <summary>
        /// Merges {"properties":{"desired":{...}}} into the twin (null removes a property) and raises
        /// its version.
        /// </summary>
        public static async Task<IResult> PatchTwin(HttpContext context, string id)
        {
            var device = Devices.SharedInstance.Find(id);
            if (device == null)
            {
                return Results.NotFound();
            }
            var patch = (await JsonNode.ParseAsync(context.Request.Body))?["properties"]?["desired"] as JsonObject;
            if (patch == null)
            {
                return Results.BadRequest();
            }
            foreach (var property in patch.ToList())
            {
                device.Desired.Remove(property.Key);
                if (property.Value != null)
                {
                    device.Desired[property.Key] = property.Value.DeepClone();
                }
            }
            device.TwinVersion++;
            Devices.SharedInstance.Save();
            return Results.Json(new JsonObject { ["version"] = device.TwinVersion });
        }

        /// <summary>
        /// The messages kept from the device, one JSON object per line.
        /// </summary>
        public static IResult ListEvents(string id)
        {
            string path = Backend.MessagesPath(id);
            return File.Exists(path) ? Results.Text(File.ReadAllText(path), "application/x-ndjson") : Results.NotFound();
        }
        #endregion

        #region internal methods
        /// <summary>
        /// Queues a message for the device.
        /// </summary>
        public static void Enqueue(string azureId, byte[] body, Dictionary<string, string> properties)
        {
            lock (queues)
            {
                Queue(azureId).Add(new CloudToDeviceMessage { Body = body, Properties = properties, LockedUntil = DateTimeOffset.MinValue });
            }
            Console.WriteLine($"hub: queued {string.Join(",", properties.Select(p => p.Key + "=" + p.Value))} for {azureId}");
        }

        private static List<CloudToDeviceMessage> Queue(string azureId)
        {
            if (!queues.TryGetValue(azureId, out var queue))
            {
                queue = queues[azureId] = new List<CloudToDeviceMessage>();
            }
            return queue;
        }

        private static Device Authenticate(HttpContext context, string id)
        {
            var device = Devices.SharedInstance.Find(id);
            return Devices.SharedInstance.IsAuthorized(device, context.Request.Headers.Authorization) ? device : null;
        }
        #endregion
    }
}
