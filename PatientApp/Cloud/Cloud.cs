using Cytebex.Services.Platform.Logging;
using PatientApp.Cloud.SessionRecord;
using PatientApp.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PatientApp.Cloud
{
    /// <summary>
    /// One interface combining functions, insights, IoT Hub, notification hub and session record
    /// upload, so consumers can depend on a single type.
    /// </summary>
    public interface ICloud : ICloudFunctions, ICloudInsights, ICloudIoTHub, ICloudNotificationHub, ICloudSessionRecordUploader
    {
        /// <summary>
        /// The phone data argument is optional and may be null.
        /// </summary>
        Task<bool> ConnectToAzure(IPhoneData currentPhoneData = null);
    }

    public interface ICloudFunctions
    {
        void Initialize();

        Task<PhoneProfileResponse> SendPhoneProfile(IPhoneData phoneData);

        Task<bool> DownloadStrings(string stringsUrl);
    }

    public interface ICloudInsights
    {
        void InitializeInsights(IAzureData azureData);

        void TrackLog(LogEntry logEntry);

        /// <summary>
        /// unhandled defaults to false, so callers must opt in to mark an exception as unhandled.
        /// </summary>
        void TrackEncryptedException(Exception exception, bool unhandled = false);

        /// <summary>
        /// Callers pass the thread name and id themselves.
        /// </summary>
        void TrackPageView(string pageName, string threadName, int threadId);

        void TrackPageCreation(string pageName, string threadName, int threadId);

        void TrackEvent(string name, string source, string threadName, int threadId, IDictionary<string, string> properties);

        bool UploadAndPurgeLogs();

        void CheckStorageSpaceAndCleanUpIfNeeded();
    }

    public interface ICloudIoTHub
    {
        /// <summary> Number of messages in the messageQueue to be sent to IoTHub</summary>
        int PendingMessageCount { get; }

        /// <summary>
        /// Takes the same IAzureData that InitializeInsights takes. The status type it returns is
        /// what UpdateLastIoTHubConnectionSuccessfulTimestamp expects.
        /// </summary>
        Task<Cytebex.Services.Platform.Azure.ConnectionStatus> ConnectToIoTHub(IAzureData azureData);

        /// <summary> Add Message to messageQueue to be sent to IoTHub. </summary>
        /// <param name="iotHubMessage">Message to publish</param>
        /// <param name="CloudVerificationId">Used for VRF-63 monitoring</param>
        /// Returns false if the messageQueue has too many messages and the message cannot be enqueued.
        bool EnqueueAndSend(Cloud.IoTHubMessages.IAppLifeEvent iotHubMessage, string CloudVerificationId = null);

        /// <summary> If there's an IoTHub connection available, sends the current batch of IoT Hub messages, 
        /// deletes successfully sent messages from the database,  and returns true.  If there's no connection,
        /// returns false.
        /// </summary>
        /// <param name="isIgnoreD2CMessageCount">Should this call ignore the current D2C message count</param>
        /// <returns></returns>
        bool SendAndPurgeIoTHubMessages(bool isIgnoreD2CMessageCount);

        /// <summary>
        /// IAppData holds the stored timestamp as Unix milliseconds.
        /// </summary>
        void UpdateLastIoTHubConnectionSuccessfulTimestamp(Cytebex.Services.Platform.Azure.ConnectionStatus Status);
    }

    public interface ICloudNotificationHub
    {
        bool IsPushNotificationTokenRegistered { get; }
        void OnTokenRefresh(string tokenString);
        void RegisterPushNotificationToken();
        /// <summary>
        /// The payload is passed as a raw string. Parsing it is left to the implementation.
        /// </summary>
        void PushNotificationReceived(string title, string body, string payload, bool silent);
    }

    public interface ICloudSessionRecordUploader
    {
        /// <summary>
        /// Raised with SessionRecordUploadedEventArgs. Handlers are attached through this
        /// interface.
        /// </summary>
        event EventHandler<SessionRecord.SessionRecordUploadedEventArgs> SessionRecordUploaded;

        int PendingSessionRecordCount { get; }

        /// <summary>
        /// Content is raw bytes. workflowId, name and uploadPayloadLabel describe the record, and
        /// recordId is the key the other members here take.
        /// </summary>
        string EnqueueSessionRecord(int workflowId, string name, string recordId, string uploadPayloadLabel, byte[] sessionRecordContent, DateTimeOffset timestamp);

        /// <summary> Remove a session record from the FIFO queue </summary>
        void DequeueSessionRecord(string recordId);

        /// <summary> Upload a session record by Azure Cloud Storage record Id </summary>
        /// <returns> True upon successful upload: One or more SessionRecord files were uploaded immediately </returns>
        bool UploadSessionRecord(string recordId);

        /// <summary> Sends all files added to the queue through EnqueueSessionRecord that have not been dequeued.
        /// Returns true if all got uploaded. Otherwise will retry, with delays, until they all upload or if the MaxQueue is reached. </summary>
        bool RetryPendingSessionRecordUploads();

        /// <summary>
        /// A method count of queue depth, next to the PendingSessionRecordCount property.
        /// </summary>
        int GetQueueDepthCount();

        /// <summary>
        /// Keyed by the same recordId given to EnqueueSessionRecord.
        /// </summary>
        void ReceiptReceived(string recordId);

        /// <summary>
        /// Removes every queued record, including ones not yet uploaded.
        /// </summary>
        void DeleteAllSessionRecords();
    }
}
