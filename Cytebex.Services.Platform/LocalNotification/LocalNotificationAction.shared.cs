/*
 * Describes a button on a notification: the kind of action it stands for and the text shown on it.
 */
using System.Resources;

namespace Cytebex.Services.Platform.LocalNotification
{
    public class NotificationAction
    {
        public NotificationAction() { }
        public NotificationActionType Type { get; set; }
        public string ButtonText { get; set; }

        public NotificationAction(NotificationActionType type, string buttonText)
        {
            Type = type;
            ButtonText = buttonText;
        }
    }
}
