/*
 * Describes a button-style action attached to a notification, as Notification.Action: an action
 * type plus optional button text.
 */
using System;

namespace Cytebex.Platform.LocalNotification
{
    public class NotificationAction
    {
        public NotificationActionType Type { get; set; }
        public string? ButtonText { get; set; }

        public NotificationAction() { }

        public NotificationAction(NotificationActionType type, string buttonText) {
            Type = type;
            ButtonText = buttonText;
        }
    }
}
