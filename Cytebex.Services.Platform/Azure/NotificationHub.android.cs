using Cytebex.Services.Platform.Logging;
using System;
using System.Collections.Generic;

namespace Cytebex.Services.Platform.Azure
{
    /// <summary>
    /// Provides Azure NotificationHub Services
    /// </summary>
    public class NotificationHub : INotificationHub
    {
        private WindowsAzure.Messaging.NotificationHub azureNotificationHub;

        /// <summary>
        /// Registers for push notifications.
        /// </summary>
        /// <param name="notificationHubName">Name of the notification hub.</param>
        /// <param name="listenConnectionString">DefaultListenAccessSignature.</param>
        /// <param name="token">The token to use.</param>
        /// <param name="id">The device identifier.</param>
        /// <param name="templates">The templates that you are requesting to register for.</param>
        /// <returns><see cref="bool"/></returns>
        public bool Register(string notificationHubName, string listenConnectionString, string token, string id, IRegistrationTemplate[] templates)
        {
            try
            {
                // Each call creates a new hub instance that replaces the previous one.
                azureNotificationHub = new WindowsAzure.Messaging.NotificationHub(notificationHubName, listenConnectionString, Android.App.Application.Context);
                List<string> registrationIds = new List<string>();
                // A null or empty template array logs an error and returns false. Nothing is
                // registered.
                if (templates is not null && templates.Length > 0)
                {
                    foreach (var template in templates)
                    {
                        // Broadcast templates are tagged with the template name only. Others also
                        // carry the device id as a tag.
                        var tags = template.IsBroadcast ? new string[] { template.Name } : new string[] { id, template.Name };
                        var result = azureNotificationHub.RegisterTemplate(token, template.Name, template.Template, tags);

                        registrationIds.Add(result.RegistrationId);
                    }

                    Log.Info(LogEnum.P0006, args: new object[] { string.Join(",", registrationIds) });
                    // True only when every template registered. An exception stops the loop and
                    // returns false. Earlier registrations are not undone.
                    return true;
                }

                Log.Error(LogEnum.P0089);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.P0090, e);
            }

            return false;
        }
    }
}
