// Stands in for Firebase Cloud Messaging (Firebase.Messaging) and the phone's push service behind it. No
// push server is reached from here: the token is made on the phone at the app's first start, and the
// messages pushed for it are fetched from the notification hub that the app registered it with
// (WindowsAzure.Messaging.NotificationHub in this stand-in), then handed to the app's messaging service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase.Messaging
{
    /// <summary>
    /// The app's service for push tokens and messages; the push service starts it with one of them
    /// and it hands each on off the main thread.
    /// </summary>
    public abstract class FirebaseMessagingService : Service
    {
        /// <summary>A new push token for the app.</summary>
        public virtual void OnNewToken(string token)
        {
        }

        /// <summary>A message pushed to the app.</summary>
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        /// <inheritdoc/>
        public override StartCommandResult OnStartCommand(Intent intent, [Android.Runtime.GeneratedEnum] StartCommandFlags flags, int startId)
        {
            var token = intent.Extras?.GetString(PushService.TokenExtra);
            Task.Run(() =>
            {
                if (token != null) OnNewToken(token); else OnMessageReceived(new RemoteMessage(intent.Extras));
            });
            return StartCommandResult.NotSticky;
        }

        /// <inheritdoc/>
        public override IBinder OnBind(Intent intent) => null;
    }

    /// <summary>A pushed message.</summary>
    public class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(Bundle extras)
        {
            Data = extras?.Values.ToDictionary(p => p.Key, p => p.Value?.ToString()) ?? new Dictionary<string, string>();
        }

        /// <summary>The message's data fields.</summary>
        public IDictionary<string, string> Data { get; }
    }

    /// <summary>
    /// The phone's push service. It keeps the app's token and where its pushes come from in the app's
    /// data (so a fresh install gets a new token), and delivers each message as Android does: the
    /// c2dm broadcast, then the service that takes com.google.firebase.MESSAGING_EVENT.
    /// </summary>
    internal static class PushService
    {
        internal const string TokenExtra = "token";
        private const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static string listening;

        private static string StorePath => Path.Combine(ContextImpl.Instance.DataDir, "shared_prefs", "push_service.txt");

        /// <summary>At the app's start: a token for a new install, and the pushes of a token already registered.</summary>
        internal static void AppStarted()
        {
            Task.Run(() =>
            {
                var stored = File.Exists(StorePath) ? File.ReadAllLines(StorePath) : new string[0];
                if (stored.Length == 0)
                {
                    var token = Guid.NewGuid().ToString("N");
                    Save(token, null);
                    Start(new Intent(MessagingEvent).PutExtra(TokenExtra, token));
                }
                else if (stored.Length > 1)
                {
                    Listen(stored[0], stored[1]);
                }
            });
        }

        /// <summary>The token is registered with the hub whose messages are at the address: its pushes come from there.</summary>
        internal static void Registered(string token, string messages)
        {
            Save(token, messages);
            Listen(token, messages);
        }

        private static void Save(string token, string messages)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, messages == null ? new[] { token } : new[] { token, messages });
        }

        private static void Listen(string token, string messages)
        {
            if (Interlocked.Exchange(ref listening, token) == token) return;
            new Thread(() =>
            {
                while (listening == token)
                {
                    try
                    {
                        var response = http.GetAsync(messages + "?token=" + Uri.EscapeDataString(token) + "&wait=20").Result;
                        if (response.StatusCode != HttpStatusCode.OK) continue;
                        var intent = new Intent(MessagingEvent);
                        foreach (var field in JsonNode.Parse(response.Content.ReadAsStringAsync().Result)?["data"]?.AsObject() ?? new JsonObject())
                        {
                            intent.PutExtra(field.Key, field.Value?.ToString());
                        }
                        ContextImpl.Instance.SendBroadcast(new Intent("com.google.android.c2dm.intent.RECEIVE"));
                        Start(intent);
                    }
                    catch (Exception)
                    {
                        // No network or no hub: try again later, as the push service does.
                        Thread.Sleep(5000);
                    }
                }
            }) { IsBackground = true, Name = "push service" }.Start();
        }

        private static void Start(Intent intent)
        {
            var service = ContextImpl.Instance.Manifest.ServicesFor(MessagingEvent).FirstOrDefault();
            if (service != null)
            {
                intent.ComponentType = service;
                ContextImpl.Instance.StartService(intent);
            }
        }
    }
}
