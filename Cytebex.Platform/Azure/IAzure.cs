/*
 * Gives callers the IoT hub service and the notification hub service as read-only properties.
 */
using Cytebex.Platform.Common.ServiceLocator;

namespace Cytebex.Platform.Azure
{
    public interface IAzure
    {
        IIoTHub IoTHub { get; }
        INotificationHub NotificationHub { get; }
    }
}
