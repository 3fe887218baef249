// Stands in for the Azure Notification Hubs Android binding (WindowsAzure.Messaging). The hub is the one
// the listen connection string's Endpoint names (the local cloud's, see stubs/Cloud/FORMATS.md): each
// template registers there with its push token and tags, and the phone's push service
// (Firebase.Messaging in this stand-in) then fetches what the hub pushes for that token.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Android.Content;

namespace WindowsAzure.Messaging
{
    /// <summary>A notification hub the app registers its push templates with.</summary>
    public class NotificationHub : Java.Lang.Object
    {
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string hubUrl;

        /// <summary>The hub, reached with the listen connection string.</summary>
        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
            var endpoint = connectionString.Split(';').Select(p => p.Split('=', 2)).First(p => p[0] == "Endpoint")[1];
            hubUrl = endpoint.TrimEnd('/') + "/" + notificationHubPath;
        }

        /// <summary>Registers (or renews) the template for the push token with the tags; throws when the hub refuses.</summary>
        public TemplateRegistration RegisterTemplate(string pnsHandle, string templateName, string template, params string[] tags)
        {
            var body = new JsonObject
            {
                ["token"] = pnsHandle,
                ["templateName"] = templateName,
                ["template"] = template,
                ["tags"] = new JsonArray(tags.Select(t => (JsonNode)t).ToArray())
            };
            var response = http.PostAsJsonAsync(hubUrl + "/registrations", body).Result.EnsureSuccessStatusCode();
            var registrationId = (string)JsonNode.Parse(response.Content.ReadAsStringAsync().Result)["registrationId"];
            Firebase.Messaging.PushService.Registered(pnsHandle, hubUrl + "/messages");
            return new TemplateRegistration(registrationId);
        }
    }

    /// <summary>A template registration.</summary>
    public class TemplateRegistration : Java.Lang.Object
    {
        internal TemplateRegistration(string registrationId)
        {
            RegistrationId = registrationId;
        }

        /// <summary>The id the hub gave the registration.</summary>
        public string RegistrationId { get; }
    }
}
