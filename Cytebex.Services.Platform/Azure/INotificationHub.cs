/*
 * Registers a token and id with a named hub, using a listen connection string and templates.
 */
namespace Cytebex.Services.Platform.Azure
{
    public interface INotificationHub
    {
        bool Register(string notificationHubName, string listenConnectionString, string token, string id, IRegistrationTemplate[] templates);
    }
}
