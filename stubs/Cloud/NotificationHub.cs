// Part of the stand-in cloud (stubs/Cloud): the notification hub. A phone's push token registers templates
// with tags (through WindowsAzure.Messaging.NotificationHub in stubs/Android); a push fills the templates of the
// registrations that carry its tag, and the phone's push service picks the filled templates up by token.
// The registrations are kept in state/registrations.json, so they outlast a restart as a hub's do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cloud
{
    /// <summary>
    /// POST {hub}/registrations, POST {hub}/messages?tag= and GET {hub}/messages?token=.
    /// </summary>
    public static class NotificationHub
    {
        private class Registration
        {
            public string Id;
            public string Token;
            public string TemplateName;
            public string Template;
            public string[] Tags;
        }

        private static readonly string path = Path.Combine(TestPki.StateFolder, "registrations.json");
        private static readonly JsonSerializerOptions withFields = new JsonSerializerOptions { IncludeFields = true };
        private static readonly List<Registration> registrations = File.Exists(path) ? JsonSerializer.Deserialize<List<Registration>>(File.ReadAllText(path), withFields) : new List<Registration>();
        private static readonly Dictionary<string, Queue<string>> pending = new Dictionary<string, Queue<string>>();

        /// <summary>
        /// Registers (or replaces) a template for a token: {token, templateName, template, tags}.
        /// Answers {registrationId}.
        /// </summary>
        public static async Task<IResult> Register(HttpContext context, string hub)
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            var registration = new Registration
            {
                Id = Guid.NewGuid().ToString(),
                Token = (string)body?["token"],
                TemplateName = (string)body?["templateName"],
                Template = (string)body?["template"],
                Tags = body?["tags"]?.AsArray().Select(t => (string)t).ToArray() ?? new string[0]
            };
            if (registration.Token == null || registration.Template == null)
            {
                return Results.BadRequest();
            }
            lock (registrations)
            {
                registrations.RemoveAll(r => r.Token == registration.Token && r.TemplateName == registration.TemplateName);
                registrations.Add(registration);
                Directory.CreateDirectory(TestPki.StateFolder);
                File.WriteAllText(path, JsonSerializer.Serialize(registrations, withFields));
            }
            Console.WriteLine($"push: {hub} registered template {registration.TemplateName} for tags {string.Join(",", registration.Tags)}");
            return Results.Json(new JsonObject { ["registrationId"] = registration.Id });
        }

        /// <summary>
        /// Pushes: the body's properties ({"title":..,"body":..,"payload":..,"silent":..}) fill $(name)
        /// in every template registered with the tag (all templates without a tag). Answers how many
        /// were filled.
        /// </summary>
        public static async Task<IResult> Send(HttpContext context, string hub, string tag)
        {
            var properties = (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? new JsonObject();
            int count = 0;
            lock (registrations)
            {
                foreach (var registration in registrations.Where(r => tag == null || r.Tags.Contains(tag)))
                {
                    string filled = registration.Template;
                    foreach (var property in properties)
                    {
                        // The value goes inside a JSON string of the template, so it is escaped as one.
                        string value = JsonSerializer.Serialize(property.Value?.ToString() ?? string.Empty)[1..^1];
                        filled = filled.Replace($"$({property.Key})", value);
                    }
                    // A property the push does not name is filled with nothing.
                    filled = Regex.Replace(filled, @"\$\([^)]*\)", string.Empty);
                    if (!pending.TryGetValue(registration.Token, out var queue))
                    {
                        queue = pending[registration.Token] = new Queue<string>();
                    }
                    queue.Enqueue(filled);
                    count++;
                }
            }
            Console.WriteLine($"push: {hub} tag {tag ?? "(all)"} filled {count} templates");
            return Results.Json(new JsonObject { ["count"] = count });
        }

        /// <summary>
        /// The next filled template for the token, waiting up to wait seconds for one (204 if none).
        /// </summary>
        public static async Task<IResult> Deliver(HttpContext context, string hub, string token, int? wait)
        {
            var until = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(wait ?? 0, 0, 50));
            while (true)
            {
                lock (registrations)
                {
                    if (token != null && pending.TryGetValue(token, out var queue) && queue.Count > 0)
                    {
                        return Results.Text(queue.Dequeue(), "application/json");
                    }
                }
                if (DateTimeOffset.UtcNow >= until || context.RequestAborted.IsCancellationRequested)
                {
                    return Results.NoContent();
                }
                await Task.Delay(200);
            }
        }
    }
}
