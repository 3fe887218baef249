// Part of the stand-in cloud (stubs/Cloud): the registration function. It records the phone and answers
// its hub identity (azureData) and the app's remote configuration (remoteConfigData, from data/remoteConfig.json).
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cloud
{
    /// <summary>
    /// POST /api/v1/register?azureId=: the phone's data in, its Azure identity and configuration out.
    /// </summary>
    public static class Registration
    {
        /// <summary>
        /// The cloud's settings (data/settings.json).
        /// </summary>
        public static JsonObject Settings { get; } = ReadData("settings.json").AsObject();

        /// <summary>
        /// Checks the function key, records the phone (a new one when azureId is unknown) and answers.
        /// </summary>
        public static async Task<IResult> Register(HttpContext context, string azureId)
        {
            if (context.Request.Headers["x-functions-key"] != (string)Settings["registerFunctionKey"])
            {
                return Results.Unauthorized();
            }

            var phoneData = await JsonNode.ParseAsync(context.Request.Body);
            var device = Devices.SharedInstance.FindOrCreate(azureId);
            device.PhoneData = phoneData;
            Devices.SharedInstance.Save();

            string host = context.Request.Host.Value;
            Console.WriteLine($"register: {device.AzureId} package {context.Request.Headers["packageId"]} {phoneData?.ToJsonString()}");

            return Results.Json(new JsonObject
            {
                ["azureData"] = new JsonObject
                {
                    ["azureId"] = device.AzureId,
                    ["deviceKey"] = device.DeviceKey,
                    ["hostname"] = host,
                    ["instrumentationKey"] = device.InstrumentationKey,
                    ["notificationHubName"] = (string)Settings["notificationHubName"],
                    ["notificationHubConnectionString"] = $"Endpoint=http://{host}/notificationhub/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey={Settings["notificationHubListenKey"]}",
                    ["notificationHubTemplates"] = Settings["notificationHubTemplates"].DeepClone()
                },
                ["remoteConfigData"] = RemoteConfig(context.Request)
            });
        }

        /// <summary>
        /// data/remoteConfig.json with {base} set to the address the request came to and
        /// {publicToken} to the web API's token.
        /// </summary>
        public static JsonNode RemoteConfig(HttpRequest request)
        {
            string text = File.ReadAllText(Path.Combine(TestPki.CloudFolder, "data", "remoteConfig.json"))
                              .Replace("{base}", $"{request.Scheme}://{request.Host}")
                              .Replace("{publicToken}", (string)Settings["publicToken"]);
            return JsonNode.Parse(text);
        }

        /// <summary>
        /// A JSON file of data/.
        /// </summary>
        public static JsonNode ReadData(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(TestPki.CloudFolder, "data", name)));
    }
}
