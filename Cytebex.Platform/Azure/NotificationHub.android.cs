/*
 * Registers this device with an Azure notification hub as FCM template registrations, and removes
 * registrations made earlier. Registration ids are kept in the persisted system data, in one of
 * two lists: RegIds for the NGQ2 hub and NGQ1RegIds for the NGQ1 hub. Register first deletes the
 * ids already stored for the chosen hub, clears that list and saves. It then registers each
 * template, stores the new ids and saves again. DeleteNGQ1HubRegistration clears only the NGQ1
 * list. Both methods log exceptions and swallow them, so callers learn of failure only from
 * Register's false result.
 */
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Data;
using Cytebex.Platform.Logging;
using Microsoft.Azure.NotificationHubs;
using System.Collections.Generic;
using System;

namespace Cytebex.Platform.Azure
{
    public class NotificationHub : INotificationHub
    {
        /// <summary>
        /// Replaced by every Register and DeleteNGQ1HubRegistration call, so it always points at
        /// the hub named in the most recent call.
        /// </summary>
        NotificationHubClient azureNotificationClient;

        /// <summary>
        /// Registration with device specific templates
        /// </summary>
        /// <param name="notificationHubName">Name of the notification hub to register</param>
        /// <param name="listenConnectionString">Listen connection string to register</param>
        /// <param name="token">Token provided by notification service</param>
        /// <param name="id">Unique id for the registration</param>
        /// <param name="templates">Array of templates</param>
        /// <param name="isNGQ2">If hub is NGQ2</param>
        public bool Register(string notificationHubName, string listenConnectionString, string token, string id, IRegistrationTemplate[] templates, bool isNGQ2)
        {
            try
            {
                // Async client calls below are awaited with GetAwaiter().GetResult(), which blocks
                // the calling thread. A failure is rethrown as its original exception and caught
                // by the catch at the end.
                azureNotificationClient = NotificationHubClient.CreateClientFromConnectionString(listenConnectionString, notificationHubName);

                List<string> registeredIds = new List<string>(); ;

                var SystemData = ServiceUtil.Get<ISystemDAO>().SystemData;
                List<string> templateRegIds = new List<string>();;

                // The flag picks which persisted list is read here and which one is cleared and
                // rewritten later, so the two hubs never overwrite each other's ids.
                if (isNGQ2)
                {
                    templateRegIds = SystemData.RegIds;
                }
                else
                {
                    templateRegIds = SystemData.NGQ1RegIds;
                }

                // With no stored ids the delete step, and its save, is skipped. If one delete
                // throws, the list is neither cleared nor saved and the method returns false.
                if (templateRegIds != null && templateRegIds.Count > 0)
                {
                    foreach (var regId in templateRegIds)
                    {
                        azureNotificationClient.DeleteRegistrationAsync(regId).GetAwaiter().GetResult();
                    }

                    if (isNGQ2)
                    {
                        SystemData.RegIds = null;
                    }
                    else
                    {
                        SystemData.NGQ1RegIds = null;
                    }
                    // This save runs before any new registration is attempted, so ids already
                    // deleted on the hub stay off disk even if a later step fails.
                    ServiceUtil.Get<ISystemDAO>().Save();
                }

                // With null or empty templates, the method logs an error and returns false. The
                // stored id list is left empty.
                if (templates != null && templates.Length > 0)
                {
                    foreach (var template in templates)
                    {
                        // A broadcast template is tagged only with its name, so a send to that tag
                        // reaches every device. Otherwise the tags also carry the caller's id. For
                        // example, templates A (broadcast) and B with id "u1" get tags {"A"} and
                        // {"u1","B"}.
                        var deviceTags = template.IsBroadcast ? new string[] { template.Name } : new string[] { id, template.Name };

                        FcmTemplateRegistrationDescription fcmDesc = new FcmTemplateRegistrationDescription(token, template.Template);
                        fcmDesc.Tags = new HashSet<string>(deviceTags);

                        fcmDesc.TemplateName = template.Name;

                        // A fresh registration id is obtained first and set on the description.
                        // CreateOrUpdate then creates the registration under that id rather than
                        // matching an existing one.
                        var registrationId = azureNotificationClient.CreateRegistrationIdAsync().GetAwaiter().GetResult();
                        fcmDesc.RegistrationId = registrationId;

                        var response = azureNotificationClient.CreateOrUpdateRegistrationAsync(fcmDesc).GetAwaiter().GetResult();

                        // The id taken from the hub's response is kept, in template order. For two
                        // templates this gives a list such as "r1","r2".
                        registeredIds.Add(response.RegistrationId);
                    }

                    if (isNGQ2) 
                    {
                        SystemData.RegIds = registeredIds;
                    }
                    else
                    {
                        SystemData.NGQ1RegIds = registeredIds;
                    }

                    // Saved only after every template has registered. If an exception occurs
                    // partway, the stored list stays empty.
                    ServiceUtil.Get<ISystemDAO>().Save();
                    // Logs the hub name, the token and the new ids joined with commas; the second
                    // argument is the literal "***".
                    Log.Info(LogEnum.P0006, null, nameof(Register), "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\Azure\\NotificationHub.android.cs", 71, new object[]
                    {
                        notificationHubName,
                        "***",
                        token,
                        string.Join(",", registeredIds)
                    });

                    return true;
                }
                else
                {
                    // Reached when templates is null or empty; execution falls through to return
                    // false.
                    Log.Error(LogEnum.P0089, null, nameof(Register), "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\Azure\\NotificationHub.android.cs", 77, Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                // Any exception from client creation, deletion, registration or saving lands here;
                // the message and stack trace are logged and the method returns false.
                Log.Error(LogEnum.P0090, null, nameof(Register), "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\Azure\\NotificationHub.android.cs", 82, new object[]
                {
                    notificationHubName,
                    "***",
                    token,
                    ex.Message,
                    ex.StackTrace
                });
            }
            return false;
        }

        /// <summary>
        /// Register with NGQ1 Notification Hub
        /// </summary>
        /// <param name="notificationHubName">Name of the NGQ1 notification hub to register</param>
        /// <param name="listenConnectionString">NGQ1 Listen connection string to register</param>
        /// <param name="token">Token provided by notification service</param>
        /// <param name="id">Unique id for the registration</param>
        /// <param name="templates">Array of templates</param>
        public bool RegisterWithNGQ1Hub(string notificationHubName, string listenConnectionString, string token, string id, IRegistrationTemplate[] templates)
        {
            // Same flow as Register with isNGQ2 false, so it reads and rewrites only NGQ1RegIds.
            return Register(notificationHubName, listenConnectionString, token, id, templates, false);
        }

        /// <summary>
        /// Deletes the registrations done with NGQ1 Notification Hub
        /// </summary>
        /// <param name="notificationHubName">NGQ1 notification hub name</param>
        /// <param name="listenConnectionString">NGQ1 listen connection string</param>
        public void DeleteNGQ1HubRegistration(string notificationHubName, string listenConnectionString)
        {
            try
            {
                azureNotificationClient = NotificationHubClient.CreateClientFromConnectionString(listenConnectionString, notificationHubName);

                var SystemData = ServiceUtil.Get<ISystemDAO>().SystemData;

                // When no NGQ1 ids are stored, nothing happens: no delete, no log and no save.
                if (SystemData.NGQ1RegIds != null && SystemData.NGQ1RegIds.Count > 0)
                {
                    foreach (var regId in SystemData.NGQ1RegIds)
                    {
                        azureNotificationClient.DeleteRegistrationAsync(regId).GetAwaiter().GetResult();
                    }

                    // Logged before the list is cleared, so the deleted ids still appear in the
                    // message.
                    Log.Info(LogEnum.P0465, null, nameof(DeleteNGQ1HubRegistration), "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\Azure\\NotificationHub.android.cs", 107, new object[]
                    {
                        notificationHubName,
                        "***",
                        string.Join(",", SystemData.NGQ1RegIds)
                    });

                    // Cleared and saved only after every stored id has been deleted without an
                    // exception.
                    SystemData.NGQ1RegIds = null;
                    ServiceUtil.Get<ISystemDAO>().Save();
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, and the stored NGQ1 ids stay as they were.
                Log.Error(LogEnum.P0466, null, nameof(DeleteNGQ1HubRegistration), "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\platform\\Azure\\NotificationHub.android.cs", 116, new object[]
                {
                    notificationHubName,
                    "***",
                    ex.Message,
                    ex.StackTrace
                });
            }
        }
    }
}
