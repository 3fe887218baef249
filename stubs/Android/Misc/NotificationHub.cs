// Stands in for the Azure Notification Hubs Android binding (WindowsAzure.Messaging). No push
// service is reached from here: a registration is kept on the phone under an id made for it.
using System;
using System.Collections.Generic;
using Android.Content;

namespace WindowsAzure.Messaging
{
    /// <summary>A notification hub the app registers its push templates with.</summary>
    public class NotificationHub : Java.Lang.Object
    {
        private static readonly Dictionary<string, TemplateRegistration> Registrations = new Dictionary<string, TemplateRegistration>();
        private readonly string hubName;

        /// <summary>The hub, reached with the listen connection string.</summary>
        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
            hubName = notificationHubPath;
        }

        /// <summary>Registers (or renews) the template for the push token with the tags.</summary>
        public TemplateRegistration RegisterTemplate(string pnsHandle, string templateName, string template, params string[] tags)
        {
            lock (Registrations)
            {
                var key = hubName + "/" + templateName;
                Registrations.TryGetValue(key, out var earlier);
                var registration = new TemplateRegistration(earlier?.RegistrationId ?? Guid.NewGuid().ToString("N"), templateName, template, pnsHandle, tags);
                Registrations[key] = registration;
                return registration;
            }
        }
    }

    /// <summary>A template registration.</summary>
    public class TemplateRegistration : Java.Lang.Object
    {
        internal TemplateRegistration(string registrationId, string name, string body, string pnsHandle, string[] tags)
        {
            RegistrationId = registrationId;
            Name = name;
            BodyTemplate = body;
            PNSHandle = pnsHandle;
            Tags = tags;
        }

        public string RegistrationId { get; }
        public string Name { get; }
        public string BodyTemplate { get; }
        public string PNSHandle { get; }
        public string[] Tags { get; }
    }
}
