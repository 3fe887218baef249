/*
 * Named template text with a broadcast flag, passed as an array to INotificationHub.Register.
 */
namespace Cytebex.Services.Platform.Azure
{
    public interface IRegistrationTemplate
    {
        string Name { get; set; }
        string Template { get; set; }
        bool IsBroadcast { get; set; }
    }
}
