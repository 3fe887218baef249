namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// Push registration for the phone on the current (NGQ2) hub and the older (NGQ1) hub.
    /// </summary>
    public interface INotificationHub
    {
        /// <summary>
        /// Registration with device specific templates
        /// </summary>
        /// <param name="notificationHubName">Name of the notification hub to register</param>
        /// <param name="listenConnectionString">Listen connection string to register</param>
        /// <param name="tokenString">Token provided by notification service</param>
        /// <param name="id">Unique id for the registration</param>
        /// <param name="templates">Array of templates</param>
        /// <param name="isNGQ2">If hub is NGQ2</param>
        bool Register(string notificationHubName, string listenConnectionString, string tokenString, string id, IRegistrationTemplate[] templates, bool isNGQ2);
        /// <summary>
        /// Same as Register with isNGQ2 set to false, so the NGQ1 stored id list is replaced.
        /// </summary>
        bool RegisterWithNGQ1Hub(string notificationHubName, string listenConnectionString, string token, string id, IRegistrationTemplate[] templates);

        /// <summary>
        /// Deletes the registrations done with NGQ1 Notification Hub
        /// </summary>
        /// <param name="notificationHubName">NGQ1 notification hub name</param>
        /// <param name="listenConnectionString">NGQ1 listen connection string</param>
        void DeleteNGQ1HubRegistration(string notificationHubName, string listenConnectionString);
    }
}
