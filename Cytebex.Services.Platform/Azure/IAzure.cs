/*
 * Groups the IoT hub, telemetry and notification hub services behind one entry point.
 */
namespace Cytebex.Services.Platform.Azure
{
	public interface IAzure
	{
		IIoTHub IoTHub { get; }
		IInsights Insights { get; }
	    INotificationHub NotificationHub { get; }
	}
}
