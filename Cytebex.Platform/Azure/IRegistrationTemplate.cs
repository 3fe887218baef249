/*
 * Holds a name, a template body and a broadcast flag, which NotificationHub.Register turns into
 * one template registration.
 */
namespace Cytebex.Platform.Azure
{
    public interface IRegistrationTemplate
    {
        string Name { get; set; }
        string Template { get; set; }
        bool IsBroadcast { get; set; }
    }
}
