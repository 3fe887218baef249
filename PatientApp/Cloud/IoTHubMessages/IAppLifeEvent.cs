/*
 * Shared contract for messages given to ICloudIoTHub.EnqueueAndSend; Type is read-only.
 */
namespace PatientApp.Cloud.IoTHubMessages
{
    public interface IAppLifeEvent
    {
        string Type { get; }

        long AppTime { get; set; }

        string AzureId { get; set; }

        int UserRecordId { get; set; }
    }
}
