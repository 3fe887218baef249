using Android.App;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Firebase.Messaging;
using PatientApp.Cloud;

namespace PatientApp.Droid
{
    /// <summary>
    /// Hands the push token and each pushed message to the cloud. A message carries the fields of the
    /// notification hub template: title, body, payload and silent.
    /// </summary>
    [Service(Name = "com.cytebex.ngq.patient.MessagingService", Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MessagingService : FirebaseMessagingService
    {
        /// <summary>
        /// A new push token, registered with the notification hub.
        /// </summary>
        public override void OnNewToken(string token)
        {
            ServiceUtil.Get<ICloud>().OnTokenRefresh(token);
        }

        /// <summary>
        /// A pushed message.
        /// </summary>
        public override void OnMessageReceived(RemoteMessage message)
        {
            message.Data.TryGetValue("title", out string title);
            message.Data.TryGetValue("body", out string body);
            message.Data.TryGetValue("payload", out string payload);
            message.Data.TryGetValue("silent", out string silent);
            ServiceUtil.Get<ICloud>().PushNotificationReceived(title, body, payload, silent == "true");
        }
    }
}
