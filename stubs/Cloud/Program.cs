// Stand-in for the servers the app talks to: the registration function, the web API (validate,
// activationCode), the content files, the IoT hub with its back end, the notification hub and the
// telemetry endpoint, as one program on 127.0.0.1 (default http://127.0.0.1:5080; --urls changes it).
// Start it with: dotnet run --project stubs/Cloud
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.Json.Nodes;
using Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
var app = builder.Build();

// The CA and the implants' identities exist from the first start on.
Console.WriteLine($"cloud: CA and {TestPki.SharedInstance.Implants.Count} implant identities in {TestPki.StateFolder}");

#region registration function and web API
app.MapPost("/api/v1/register", Registration.Register);
app.MapPost("/api/validate", WebApi.Validate);
app.MapPost("/api/activationCode", WebApi.ActivationCode);
#endregion

#region IoT hub: the device's side, then the back end's
app.MapPost("/devices/{id}/messages/events", Hub.ReceiveEvent);
app.MapGet("/devices/{id}/messages/deviceBound", Hub.NextCloudToDeviceMessage);
app.MapDelete("/devices/{id}/messages/deviceBound/{lockToken}", Hub.CompleteCloudToDeviceMessage);
app.MapGet("/twins/{id}", Hub.GetTwin);
app.MapPost("/devices/{id}/messages/deviceBound", Hub.SendCloudToDeviceMessage);
app.MapMethods("/twins/{id}", new[] { "PATCH" }, Hub.PatchTwin);
app.MapGet("/devices/{id}/messages/events", Hub.ListEvents);
app.MapPost("/devices/{id}/send/{type}", Backend.Send);
#endregion

#region notification hub
app.MapPost("/notificationhub/{hub}/registrations", NotificationHub.Register);
app.MapPost("/notificationhub/{hub}/messages", NotificationHub.Send);
app.MapGet("/notificationhub/{hub}/messages", NotificationHub.Deliver);
#endregion

#region content, connectivity check and telemetry
app.MapGet("/ping", () => Results.Text("pong"));

// A .resources file is written from the .txt of the same name (name=value lines), so the strings stay readable.
app.MapGet("/content/{locale}/{file}", (string locale, string file) =>
{
    string folder = Path.Combine(TestPki.CloudFolder, "content", Path.GetFileName(locale));
    string path = Path.Combine(folder, Path.GetFileName(file));
    string text = Path.ChangeExtension(path, ".txt");
    if (file.EndsWith(".resources", StringComparison.OrdinalIgnoreCase) && File.Exists(text))
    {
        var stream = new MemoryStream();
        using (var writer = new ResourceWriter(stream))
        {
            foreach (var line in File.ReadAllLines(text).Where(l => l.Contains('=')))
            {
                var pair = line.Split('=', 2);
                writer.AddResource(pair[0].Trim(), pair[1].Trim());
            }
        }
        return Results.Bytes(stream.ToArray(), "application/octet-stream");
    }
    return File.Exists(path) ? Results.File(path, path.EndsWith(".html") ? "text/html" : "application/octet-stream") : Results.NotFound();
});

// Telemetry items arrive as newline-separated JSON, gzip-compressed when the request says so; each is kept.
app.MapPost("/v2/track", async (HttpContext context) =>
{
    Stream body = context.Request.Body;
    if (context.Request.Headers.ContentEncoding.ToString().Contains("gzip"))
    {
        body = new GZipStream(body, CompressionMode.Decompress);
    }
    string text = await new StreamReader(body, Encoding.UTF8).ReadToEndAsync();
    var items = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    Directory.CreateDirectory(TestPki.StateFolder);
    File.AppendAllLines(Path.Combine(TestPki.StateFolder, "telemetry.jsonl"), items);
    Console.WriteLine($"telemetry: {items.Length} items");
    return Results.Json(new JsonObject { ["itemsReceived"] = items.Length, ["itemsAccepted"] = items.Length, ["errors"] = new JsonArray() });
});
#endregion

app.Run();
