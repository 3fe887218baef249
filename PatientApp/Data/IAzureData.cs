/*
 * Azure identity and connection settings for IoT Hub, Application Insights and Notification Hub,
 * the type ICloud takes in InitializeInsights and ConnectToIoTHub.
 */
using System;

namespace PatientApp.Data
{
    public interface IAzureData
    {
        string Hostname { get; set; }

        string AzureId { get; set; }

        string DeviceKey { get; set; }

        string IoTHubConnectionString { get; set; }

        string InstrumentationKey { get; set; }

        string NotificationHubName { get; set; }

        string NotificationHubConnectionString { get; set; }

        RegistrationTemplate[] NotificationHubTemplates { get; set; }

        /// <summary>
        /// Not nullable, so an unset value reads as default(DateTimeOffset) rather than null.
        /// </summary>
        DateTimeOffset LastSuccessfulLogUpload { get; set; }
    }
}
