/*
 * Handles device-to-cloud messaging and the cloud-to-device messages that come back.
 * EnqueueAndSend signs an app life event, writes it encrypted as a file in the IoT Hub folder, and
 * flushes through SendAndPurgeIoTHubMessages. The flush sends queued files in name order and
 * deletes each one the hub accepts. Incoming messages reach ProcessIoTUpdate by their type
 * property, and twin updates and globalUpdate messages merge their non-null settings into the
 * stored remote configuration. Signed updates are checked with ValidateSignature, and the two
 * refresh handlers answer with receipts queued through EnqueueAndSend. iotHubConnectLock
 * serializes connecting and iotHubSendLock serializes flushing.
 */
using Cytebex.Config;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.Platform.Azure;
using Cytebex.Services.Platform.Background;
using Cytebex.Services.Platform.Common.Extensions;
using static Cytebex.Services.Platform.Common.Json.Serialization;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.SystemMonitor;
using Cytebex.Services.Platform.Web;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Cloud.SessionRecord;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Data.Util;
using PatientApp.Features.History;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;
using PatientApp.PIM;
using PatientApp.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Permissions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace PatientApp.Cloud
{
    public partial class CloudUtil
    {
        /// <summary>
        /// Serializes ConnectToIoTHub, so two callers cannot subscribe or connect at the same time.
        /// </summary>
        private readonly object iotHubConnectLock = new object();
        /// <summary>
        /// Serializes SendAndPurgeIoTHubMessages, so overlapping flushes cannot send the same
        /// queued file twice.
        /// </summary>
        private readonly object iotHubSendLock = new object();
        /// <summary>
        /// Hash of the last processed cloud-to-device message. ProcessIoTUpdate drops a message
        /// whose hash equals it.
        /// </summary>
        private int previousMessageHash = -1;
        /// <summary>
        /// Guards registrationInProgress in RegisterPushNotificationToken.
        /// </summary>
        private readonly object pushNotificationRegistrationLock = new object();
        /// <summary>
        /// Held by the session record operations that read or change entries and their files.
        /// </summary>
        private readonly object sessionRecordLock = new object();
        private readonly NetworkStatusMonitor networkStatusMonitor = new NetworkStatusMonitor();

        /// <summary>
        /// Counts the message files at the top level of the IoT Hub folder, each of which is one
        /// message not yet sent.
        /// </summary>
        public int PendingMessageCount
        {
            get
            {
                return ServiceUtil.Get<IFileSystem>().LocalStorage.GetFolder(FileSystem.FOLDER_IOT_HUB).GetFiles("*", SearchOption.TopDirectoryOnly).Count;
            }
        }

        /// <summary>
        /// Offline, returns an already completed Disconnected task without subscribing or
        /// connecting. Otherwise, under iotHubConnectLock, it subscribes once, starts the
        /// connection, blocks for the result to record a successful-connection time, and returns
        /// the same task, which is complete by then. Two of the logged values are masked with ***.
        /// </summary>
        public Task<ConnectionStatus> ConnectToIoTHub(IAzureData azureData)
        {
            if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.None)
            {
                Log.Info(LogEnum.Cloud_ConnectToIoTHubCancelled);
                return Task.FromResult(ConnectionStatus.Disconnected);
            }

            lock (iotHubConnectLock)
            {
                SubscribeToIoTHubEvents();
                Log.Info(LogEnum.Cloud_ConnectToIoTHub, null, nameof(ConnectToIoTHub), null, 0, azureData.Hostname, "***", azureData.AzureId, "***");
                var connectTask = azure.IoTHub.Connect(azureData.IoTHubConnectionString, false);
                ServiceUtil.Get<ICloud>().UpdateLastIoTHubConnectionSuccessfulTimestamp(connectTask.GetAwaiter().GetResult());
                return connectTask;
            }
        }

        /// <summary>
        /// Stamps the event with AzureId and user record id, encodes it as JSON, then UTF-8, then
        /// Base64, and signs that string with AliasAppEcKeyPair. The file name is Unix milliseconds
        /// plus a GUID, so names sort in creation order and do not collide. Returns true only if
        /// the file was written and the following flush reported success. Offline it returns false,
        /// but the file stays queued for a later flush.
        /// </summary>
        public bool EnqueueAndSend(IAppLifeEvent appLifeEvent, string cloudVerificationId = null)
        {

            appLifeEvent.AzureId = Repository.Get<IAzureDAO>().AzureData.AzureId;
            appLifeEvent.UserRecordId = GetUserRecordId();

            string encodedContent = JsonConvert.SerializeObject(appLifeEvent).Utf8Encode().Base64Encode();

            var IoTHubLog = new IoTHubMessage
            {
                Content = appLifeEvent,
                EncodedContent = encodedContent,
                Signature = ServiceUtil.Get<ISecurity>()
                    .Sign("AliasAppEcKeyPair", encodedContent.Utf8Encode())
                    .Base64Encode()
            };

            if (cloudVerificationId != null)
            {
                IoTHubLog.CloudVerificationId = cloudVerificationId;
            }

            string IoTFileName = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.{Guid.NewGuid().ToString()}";
            Log.Verify(LogEnum.Cloud_IotHubUploadAttempt, null, nameof(EnqueueAndSend), null, 0, IoTHubLog.ToString());
            Log.Info(LogEnum.Cloud_SendAppLifeEvent, null, nameof(EnqueueAndSend), null, 0, IoTFileName);

            // Content is cleared after logging, so only the signed encoded form is persisted and
            // sent.
            IoTHubLog.Content = null;
            var serializedMessage = JsonConvert.SerializeObject(IoTHubLog);
            bool success = PersistIoTHubMessage(serializedMessage, IoTFileName);

            if (success)
            {
                var connectivityStatus = ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false);
                if (connectivityStatus == ConnectivityStatus.Connected || connectivityStatus == ConnectivityStatus.ConnectedReachable)
                {
                    // Passing true lets the flush return true without sending when the hub reports
                    // it is neither always connected nor holding a pending message.
                    success = SendAndPurgeIoTHubMessages(true);
                }
                else
                {
                    // Return false when can't connect so caller knows we didn't succeed and can call us back
                    success = false;
                    Log.Verify(LogEnum.Cloud_IotHubMessageFailure);
                }

            }
            else
            {
                Log.Error(LogEnum.Cloud_PersistIOTHubMessageFailure, null, nameof(EnqueueAndSend), null, 0, appLifeEvent.ToString(), IoTFileName);
            }

            return success;
        }

        /// <summary>
        /// Runs on a background task so the hub callback returns at once. The desired properties
        /// may be wrapped as {"desired": {...}} or be the settings object itself. Each setting is
        /// copied only when non-null, so settings absent from the update keep their values. Any
        /// exception is logged, and the final two saves are then skipped.
        /// </summary>
        void DesiredPropertiesChangeReceiver(object sender, TwinUpdateEventArgs eventArgs)
        {
            TaskUtil.FireAndForget(() =>
            {
                try
                {
                    Log.Debug(LogEnum.Cloud_IotHubTwinData, null, nameof(DesiredPropertiesChangeReceiver), null, 0, eventArgs.DesiredProperties.ToString(Formatting.None));

                    IRemoteConfigDAO remoteConfigDao = Repository.Get<IRemoteConfigDAO>();
                    IRemoteConfigData remoteConfigData = remoteConfigDao.RemoteConfigData;
                    IRemotePlatformConfigDAO remotePlatformConfigDao = Repository.Get<IRemotePlatformConfigDAO>();
                    IRemotePlatformConfigData remotePlatformConfigData = remotePlatformConfigDao.RemotePlatformConfigData;

                    RemoteConfigData desiredData = null;

                    if (eventArgs.DesiredProperties.TryGetValue("desired", out JToken desired))
                    {
                        DesiredData desiredDataWrapper = eventArgs.DesiredProperties.ToObject<DesiredData>(TolerantJsonSerializer);
                        if (desiredDataWrapper == null)
                        {
                            Log.Info(LogEnum.Cloud_RemoteConfigNotUpdated);
                        }
                        else
                        {
                            desiredData = desiredDataWrapper.Desired;
                        }
                    }
                    else
                    {
                        desiredData = eventArgs.DesiredProperties.ToObject<RemoteConfigData>(TolerantJsonSerializer);
                    }

                    if (desiredData.SessionRecordReceiptTimeout != null)
                    {
                        remoteConfigData.SessionRecordReceiptTimeout = desiredData.SessionRecordReceiptTimeout;
                    }

                    if (desiredData.MaxQueueDepth != null)
                    {
                        remoteConfigData.MaxQueueDepth = desiredData.MaxQueueDepth;
                    }

                    if (desiredData.SessionRecordMessageLength != null)
                    {
                        remoteConfigData.SessionRecordMessageLength = desiredData.SessionRecordMessageLength;
                    }

                    if (desiredData.ActivationCodeLength != null)
                    {
                        remoteConfigData.ActivationCodeLength = desiredData.ActivationCodeLength;
                    }

                    if (desiredData.BleConfigParams != null)
                    {
                        remoteConfigData.BleConfigParams = desiredData.BleConfigParams;
                    }

                    if (desiredData.Compatibility != null)
                    {
                        Log.Debug(LogEnum.Cloud_CompatibilityCompare, null, nameof(DesiredPropertiesChangeReceiver), null, 0, remoteConfigData.Compatibility?.ToString(), desiredData.Compatibility?.ToString());
                        // The compatibility value is saved at once, and UpdateCompatibility runs
                        // only when its string form changed, so a repeated value raises no
                        // notification.
                        bool compatibilityDiffer = desiredData.Compatibility?.ToString() != remoteConfigData.Compatibility?.ToString();
                        remoteConfigData.Compatibility = desiredData.Compatibility;
                        remoteConfigDao.SaveAsync();
                        if (compatibilityDiffer)
                        {
                            UpdateCompatibility(desiredData.Compatibility);
                        }
                    }

                    if (desiredData.ContentUrls != null)
                    {
                        remoteConfigData.ContentUrls = desiredData.ContentUrls;
                    }

                    if (desiredData.GTIN != null)
                    {
                        remoteConfigData.GTIN = desiredData.GTIN;
                    }

                    if (desiredData.Gui != null)
                    {
                        remoteConfigData.Gui = desiredData.Gui;
                    }

                    if (desiredData.PairingTimeout != null)
                    {
                        remoteConfigData.PairingTimeout = desiredData.PairingTimeout;
                    }

                    if (desiredData.ServerEnvironmentData != null)
                    {
                        remoteConfigData.ServerEnvironmentData = desiredData.ServerEnvironmentData;
                        // Pushed to the running service as well as stored.
                        ServiceUtil.Get<IMerlinDotNet>().ServerEnvironment = desiredData.ServerEnvironmentData;
                    }

                    if (desiredData.TechSupportContact != null)
                    {
                        remoteConfigData.TechSupportContact = desiredData.TechSupportContact;
                    }

                    if (desiredData.SyncDAO != null)
                    {
                        remoteConfigData.SyncDAO = desiredData.SyncDAO;
                    }

                    if (desiredData.RegisterFunctionCertificatePublicHash != null)
                    {
                        remoteConfigData.RegisterFunctionCertificatePublicHash = desiredData.RegisterFunctionCertificatePublicHash;
                        // The renewed certificate hash is registered against the registration URL
                        // immediately, as in ConnectToAzure.
                        ServiceUtil.Get<IWeb>().AddUrlwithRenewedPublicKeyHash(ServiceUtil.Get<IConfigurationManager>().GetConfigurations().AzureRegistrationUrl, remoteConfigData.RegisterFunctionCertificatePublicHash);
                    }

                    // Load twin data for patient app
                    if (desiredData.BatteryOptimizationRedisplayInterval != null)
                    {
                        remoteConfigData.BatteryOptimizationRedisplayInterval = desiredData.BatteryOptimizationRedisplayInterval;
                    }

                    if (desiredData.BleSessionConfirmation != null)
                    {
                        remoteConfigData.BleSessionConfirmation = desiredData.BleSessionConfirmation;
                    }

                    // Load twin data for platform module
                    if (desiredData.ConnectivityCheckTimeout != null)
                    {
                        remotePlatformConfigData.ConnectivityCheckTimeout = desiredData.ConnectivityCheckTimeout;
                    }

                    if (desiredData.ConnectivityCheckURI != null)
                    {
                        remotePlatformConfigData.ConnectivityCheckURI = desiredData.ConnectivityCheckURI;
                    }

                    if (desiredData.ConnectivityCheckRetryCount != null)
                    {
                        remotePlatformConfigData.ConnectivityCheckRetryCount = desiredData.ConnectivityCheckRetryCount;
                    }

                    if (desiredData.HTTPPingInitialDelay != null)
                    {
                        remotePlatformConfigData.HTTPPingInitialDelay = desiredData.HTTPPingInitialDelay;
                    }

                    if (desiredData.HTTPRequestRetryCount != null)
                    {
                        remotePlatformConfigData.HTTPRequestRetryCount = desiredData.HTTPRequestRetryCount;
                    }

                    if (desiredData.MinAvailableStorage != null)
                    {
                        remotePlatformConfigData.MinAvailableStorage = desiredData.MinAvailableStorage;
                        Log.Verify(LogEnum.Cloud_MinStorageChangeMessage, null, nameof(DesiredPropertiesChangeReceiver), null, 0, remotePlatformConfigData.MinAvailableStorage);
                    }

                    if (desiredData.AzureConfig != null)
                    {
                        // Compares the stored upload delay with the incoming one before
                        // overwriting, and only a change calls InitializeInsights. Going from 65
                        // to -1 stops the upload loop, and going from -1 to 65 starts a new one.
                        // Between two non-negative values the live loop is kept and reads the new
                        // delay on its next round.
                        int? newInsightsUploadDelay = remotePlatformConfigData.AzureConfig?.InsightsUploadDelay;
                        int? oldInsightsUploadDelay = desiredData.AzureConfig?.InsightsUploadDelay;

                        remotePlatformConfigData.AzureConfig = desiredData.AzureConfig;
                        
                        if (newInsightsUploadDelay != oldInsightsUploadDelay)
                        {
                            InitializeInsights(Repository.Get<IAzureDAO>().AzureData);
                        }
                    }

                    // Both saves are started without awaiting.
                    remoteConfigDao.SaveAsync();
                    remotePlatformConfigDao.SaveAsync();
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.Cloud_IotHubTwinUpdateFailure, null, nameof(DesiredPropertiesChangeReceiver), null, 0, e.Message, e.StackTrace);
                }
            });
        }

        /// <summary>
        /// The body is decoded as UTF-8 and parsed as JSON only when the message carries a type
        /// property; messages without one are ignored. Parse errors and processing errors are
        /// logged under separate entries, each with the raw body.
        /// </summary>
        void IoTHubReciever(object sender, MessageEventArgs args)
        {
            byte[] body = args.Message.Body;
            IDictionary<string, string> properties = args.Message.Properties;

            string messageBody = Encoding.UTF8.GetString(body);

            try
            {

                if (properties.TryGetValue("type", out string type))
                {
                    JToken messageToken = JToken.Parse(messageBody);
                    ProcessIoTUpdate(type, messageToken);
                }
            }
            catch (JsonReaderException e)
            {
                Log.Error(LogEnum.Cloud_IotHubMessageDeserializeError, e, nameof(IoTHubReciever), null, 0, messageBody);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Cloud_IotHubMessageUpdateFailure, e, nameof(IoTHubReciever), null, 0, messageBody);

            }
        }

        /// <summary>
        /// Handles one parsed message by its type. Only a message hashing like the one just before
        /// it is dropped, so A, A, B, A processes A, B and A. Unknown types are logged.
        /// </summary>
        private void ProcessIoTUpdate(string type, JToken message)
        {
            if (message == null)
            {
                Log.Error(LogEnum.Cloud_IoTHubMessageProcessingFailure);
                return;
            }

            if (message.ToString() == null)
            {
                Log.Error(LogEnum.Cloud_IoTHubMessageBodyProcessingFailure);
                return;
            }

            int currentHash = message.ToString().GetHashCode();

            // Deduplication of messages from IoT Hub (Azure)
            if (currentHash == previousMessageHash)
            {
                Log.Error(LogEnum.Cloud_IoTHubMessageDuplicate);
                return;
            }
            // Stored before processing, so a message that fails later is still treated as seen.
            previousMessageHash = currentHash;

            Log.Info(LogEnum.Cloud_IoTHubMessageProcessingType, null, nameof(ProcessIoTUpdate), null, 0, type);
            Log.Debug(LogEnum.Cloud_IoTHubMessageProcessingContent, null, nameof(ProcessIoTUpdate), null, 0, message.ToString(Formatting.None).Replace("\n", string.Empty));

            IRemoteConfigDAO remoteConfigDao = Repository.Get<IRemoteConfigDAO>();
            IRemoteConfigData remoteConfigData = remoteConfigDao.RemoteConfigData;
            

            bool isValidMessage = false;

            switch (type)
            {
                case "profileUpdate":

                    // The outer message carries the Base64 EncodedContent, the signature,
                    // CloudVerificationId and Ts. The profiles are read from the decoded inner
                    // JSON.
                    ProfileUpdateMessage profileUpdateMessage = DeserializeProfileUpdateMessage(message);
                    if (profileUpdateMessage == null)
                    {
                        Log.Error(LogEnum.Cloud_ProfileUpdateMessageDeserializationError);
                        break;
                    }

                    IEnumerable<ProfileData> profiles;
                    string base64EncodedMessage = profileUpdateMessage.EncodedContent;
                    string serializedMessage = base64EncodedMessage?.Base64Decode()?.Utf8Decode();

                    if (serializedMessage != null)
                    {
                        // Profiles are parsed before the signature is checked. A parse failure
                        // therefore leaves isValidMessage false and sends an empty list.
                        try
                        {
                            // Unmarshal the serialized profile update message

                            profiles = JsonConvert.DeserializeObject<ProfileUpdateMessage>(serializedMessage).Profiles;

                            // Validate the signature of the received profile update message

                            isValidMessage = ValidateSignature(profileUpdateMessage);
                        }
                        catch (JsonException e)
                        {
                            Log.Error(LogEnum.Cloud_ProfileUpdateMessageDeserializationError, e);
                            profiles = new List<ProfileData>();
                        }
                    }
                    else
                    {
                        Log.Error(LogEnum.Cloud_ProfileUpdateMessageDecodeError);
                        profiles = new List<ProfileData>();
                    }
                    // Called on every path past deserialization, with an empty list and false when
                    // decoding or parsing failed, so PIM always hears about the update.
                    ServiceUtil.Get<PatientApp.PIM.IPIM>().HandleProfileSync(profiles, isValidMessage, profileUpdateMessage.CloudVerificationId, profileUpdateMessage.Ts);

                    break;
                case "globalUpdate":
                    JObject globalConfiguration = null;

                    try
                    {
                        // The message is reparsed as an object and handed to the twin handler, so
                        // a globalUpdate changes settings exactly as a device twin update would.
                        globalConfiguration = JObject.Parse(message.ToString());
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.Cloud_GlobalConfigParseFailure, e, nameof(ProcessIoTUpdate), null, 0, message.ToString());
                    }

                    if (globalConfiguration != null)
                    {
                        DesiredPropertiesChangeReceiver(this, new TwinUpdateEventArgs(globalConfiguration));

                    }
                    break;
                case "scriptUpdate":
                    ProcessStaticDeviceScriptUpdate(message);
                    break;
                case "historySync":
                    // Entries are converted tolerantly and added as received.
                    var historyEntries = message.ToObject<List<HistoryEntry>>(TolerantJsonSerializer);
                    Repository.Get<IHistoryDAO>().AddAll(historyEntries); // Keys are already set for each entry before transmission
                    break;
                case "contentUpdate":
                    IAppDAO appDao = Repository.Get<IAppDAO>();
                    remoteConfigData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;
                    var appData = appDao.AppData;

                    string locale = message["locale"]?.ToString();
                    string contentType = message["contentType"]?.ToString();

                    // A terms update affects only a locale already present in TncAccepted. That
                    // locale is marked unaccepted and saved, and UpdateTermsEvent is published
                    // only when it matches the locale of the current content URLs.
                    if (contentType == "tnc")
                    {
                        // Set the TNC as unaccepted
                        if (appData.TncAccepted.ContainsKey(locale))
                        {
                            Log.Info(LogEnum.Cloud_TncRefreshStart, null, nameof(ProcessIoTUpdate), null, 0, locale);
                            appData.TncAccepted[locale] = false;
                            appDao.SaveAsync();
                            if (remoteConfigData.ContentUrls.Locale.Equals(locale, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Log.Debug(LogEnum.Cloud_TncUpdateBackgroundTask);
                                ServiceUtil.Get<IEvent>().Publish<UpdateTermsEvent>();
                            }
                        }
                    }
                    else if (contentType == "strings")
                    {
                        // A strings update sets the flag, saves it and calls CheckPhoneProfile.
                        appData.IsLocaleUpdateReceived = true;
                        appDao.SaveAsync();

                        PatientApplication.SharedInstance.CheckPhoneProfile();
                    }

                    // The browser cache is cleared for every contentUpdate, whatever its
                    // contentType.
                    ServiceUtil.Get<IWeb>().ClearBrowserCache();
                    break;
                case "compatibility":
                    CompatibilityUtil compatibilityUpdate = null;
                    try
                    {
                        compatibilityUpdate = message.ToObject<CompatibilityUtil>(TolerantJsonSerializer);
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.Cloud_CompatibilityConvertFailure, e);
                    }

                    // The update is applied, saved and announced only when its string form differs
                    // from the stored value. A failed conversion is logged and ignored.
                    if (compatibilityUpdate != null)
                    {
                        IRemoteConfigData remoteData = remoteConfigDao.RemoteConfigData;
                        Log.Debug(LogEnum.Cloud_CompatibilityCompare, null, nameof(ProcessIoTUpdate), null, 0, remoteData.Compatibility?.ToString(), compatibilityUpdate?.ToString());
                        if ((compatibilityUpdate?.ToString() != remoteData.Compatibility?.ToString()))
                        {
                            remoteData.Compatibility = compatibilityUpdate;
                            remoteConfigDao.SaveAsync();
                            UpdateCompatibility(compatibilityUpdate);
                        }
                    }
                    break;
                case "sessionRecordReceipt":
                    Log.Debug(LogEnum.Cloud_SessionRecordCloudReceipt);
                    var recordReceipt = message.ToObject<SessionRecordReceiptMessage>(TolerantJsonSerializer);
                    // The entry is looked up before ReceiptReceived deletes it, because the event
                    // needs its timestamp. An acknowledgement is then queued in the background
                    // whether or not the entry existed.
                    SessionRecordEntry sessionRecordEntry = Repository.Get<ISessionRecordDAO>().GetSessionRecordEntry(recordReceipt.RecordId);
                    if (sessionRecordEntry != null)
                    {
                        SessionRecordUploaded.SafeInvoke(this, new SessionRecordUploadedEventArgs(sessionRecordEntry.RecordId, sessionRecordEntry.Timestamp));
                    }
                    ReceiptReceived(recordReceipt.RecordId);
                    TaskUtil.FireAndForget(() => ((ICloudIoTHub)ServiceUtil.Get<ICloud>()).EnqueueAndSend(new SessionRecordReceiptAck { RecordId = recordReceipt.RecordId }));
                    Log.Verify(LogEnum.Cloud_SessionRecordSignatureError, null, nameof(ProcessIoTUpdate), null, 0, recordReceipt.RecordId, recordReceipt.Signature);

                    break;
                case "relationshipRefresh":
                    ProcessRelationshipRefreshMessage(message);
                    break;

                case "patientAppIdentityRecordRefresh":
                    ProcessPatientAppIdentityRecordRefreshMessage(message);
                    break;

                default:
                    Log.Error(LogEnum.Cloud_IotHubMessageUnrecognizedType, null, nameof(ProcessIoTUpdate), null, 0, type);
                    break;
            }
        }

        /// <summary>
        /// Returns null when the message is null or cannot be converted.
        /// </summary>
        private ProfileUpdateMessage DeserializeProfileUpdateMessage(JToken message)
        {
            try
            {
                ProfileUpdateMessage profileUpdateMessage =
                    message?.ToObject<ProfileUpdateMessage>(TolerantJsonSerializer);

                return profileUpdateMessage;
            }
            catch (JsonException e)
            {
                Log.Error(LogEnum.Cloud_ProfileUpdateMessageDeserializeError, e);
            }

            return null;
        }

        /// <summary>
        /// Returns whether the signature is valid. The finally block calls HandleStaticScriptSync
        /// on every path, with null content, a null id and false when conversion or validation
        /// threw. A null conversion result throws when its CloudVerificationId is read and takes
        /// that path.
        /// </summary>
        private bool ProcessStaticDeviceScriptUpdate(JToken message)
        {
            // A false value will be stored in PIM and the derived AllowedOperations object in case there is a problem with the 
            // IoT Hub connection AND no data was available from cloud the last time PIM was created. It will also be false if the message is
            // invalid, bad data, improperly signed etc. Otherwise it will be true.
            bool isValidMessage = false;

            string encodedMessage = null;
            string verificationID = null;
            try
            {
                IoTHubMessage iotHubMessage = message?.ToObject<IoTHubMessage>(TolerantJsonSerializer);
                verificationID = iotHubMessage.CloudVerificationId;
                encodedMessage = iotHubMessage?.EncodedContent;
                isValidMessage = ValidateSignature(iotHubMessage);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Cloud_AllowedOperationsFailure, e);
            }
            finally
            {
                ServiceUtil.Get<IPIM>().HandleStaticScriptSync(encodedMessage, isValidMessage, verificationID);
            }

            return isValidMessage;
        }

        /// <summary>
        /// Encrypts with the platform key AliasAesInternal, Base64-URL-encodes the bytes and writes
        /// them as the file. Success means WriteLog returned a non-empty path, and any exception
        /// yields false.
        /// </summary>
        private bool PersistIoTHubMessage(string serializedMessage, string IoTFileName)
        {
            try
            {
                IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
                EncryptionResult encryptionResult = ServiceUtil.Get<ISecurity>().AesEncrypt(
                                                                         KeyStorage.Platform, "AliasAesInternal",
                                                                         serializedMessage.Utf8Encode());
                return !string.IsNullOrEmpty(fileSystem.WriteLog(FileSystem.FOLDER_IOT_HUB, IoTFileName,
                                                  encryptionResult?.EncryptedBytes?.Base64UrlSafeEncode()));
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Cloud_IoTHubMessagePersistanceError, e, nameof(PersistIoTHubMessage), null, 0, serializedMessage);
                return false;
            }
        }


        /// <summary>
        /// Sends queued files in name order, deleting each once the hub reports Success. Returns
        /// true when every file was sent or none were queued. It also returns true early, without
        /// sending, when isIgnoreD2CMessageCount is true and the hub is neither always connected
        /// nor holding a pending message. Being offline at the start or before any file returns
        /// false and leaves the rest queued.
        /// </summary>
        public bool SendAndPurgeIoTHubMessages(bool isIgnoreD2CMessageCount)
        {
            if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.None)
            {
                Log.Info(LogEnum.Cloud_SendAndPurgeIoTHubMessagesCancelled);
                return false;
            }

            lock (iotHubSendLock)
            {
                if (!azure.IoTHub.AlwaysConnectedOrHasPendingMessage() && isIgnoreD2CMessageCount)
                {
                    Log.Info(LogEnum.Cloud_NoneAlwaysConnectedOrHasPendingMessage, null, nameof(SendAndPurgeIoTHubMessages), null, 0, "SendAndPurgeIoTHubMessages");
                    return true;
                }

                // A disconnected hub is reconnected first. If that does not reach Connected,
                // nothing is sent.
                if (azure.IoTHub.Status == ConnectionStatus.Disconnected)
                {
                    Log.Info(LogEnum.Cloud_IotHubReconnect);
                    if (ConnectToIoTHub(AzureData).GetAwaiter().GetResult() != Cytebex.Services.Platform.Azure.ConnectionStatus.Connected)
                    {
                        return false;
                    }
                }

                bool retVal = false;

                IFileSystem fileSystem = ServiceUtil.Get<IFileSystem>();
                List<string> fileNames = fileSystem.LocalStorage.GetFolder(FileSystem.FOLDER_IOT_HUB).GetFiles("*", SearchOption.TopDirectoryOnly).Select(f => f.FullPath).ToList();
                fileNames.Sort();
                int fileCount = fileNames.Count;
                if (fileCount > 0)
                {
                    Log.Info(LogEnum.Cloud_IoTHubFilesCount, null, nameof(SendAndPurgeIoTHubMessages), null, 0, fileCount);
                }
                else
                {
                    Log.Debug(LogEnum.Cloud_IoTHubFilesCount, null, nameof(SendAndPurgeIoTHubMessages), null, 0, fileCount);
                }
                var allMessagesSent = true;
                foreach (string fileName in fileNames)
                {
                    if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false) == ConnectivityStatus.None)
                    {
                        Log.Info(LogEnum.Cloud_SendAndPurgeIoTHubMessagesCancelled);
                        return false;
                    }
                    try
                    {
                        //Decrypt
                        byte[] fileMessage = System.IO.File.ReadAllText(fileName).Base64UrlSafeDecode();
                        byte[] decryptedFileMessageBody =
                            ServiceUtil.Get<ISecurity>().AesDecrypt(KeyStorage.Platform, "AliasAesInternal", fileMessage);

                        // A file that does not decrypt is logged and left in place, and it does
                        // not make the flush fail.
                        if (decryptedFileMessageBody != null)
                        {
                            var incrementId = azure.IoTHub.SendMessageAsync(new Cytebex.Services.Platform.Azure.Message(decryptedFileMessageBody), true).GetAwaiter().GetResult();
                            if (incrementId.Status == Cytebex.Services.Platform.Azure.MessageStatus.Success)
                            {
                                Log.Info(LogEnum.Cloud_IotHubPublished, null, nameof(SendAndPurgeIoTHubMessages), null, 0, incrementId.Status);
                                Log.Verify(LogEnum.Cloud_IotHubUploadSuccess, null, nameof(SendAndPurgeIoTHubMessages), null, 0, Path.GetFileName(fileName),
                                    Encoding.UTF8.GetString(decryptedFileMessageBody));
                                Log.Verify(LogEnum.Cloud_IotHubDeleted);
                                fileSystem.DeleteFile(fileName);
                                Log.Debug(LogEnum.Cloud_IotHubOperationComplete);
                                continue;
                            }
                            else
                            {
                                // On a failed send the connectivity status is re-evaluated with
                                // true and the loop moves on to the next file, keeping this one
                                // for later.
                                Log.Info(LogEnum.Cloud_IotHubUploadFailure, null, nameof(SendAndPurgeIoTHubMessages), null, 0, incrementId.Status, incrementId.Description);
                                Log.Info(LogEnum.Cloud_IotHubUploadResults, null, nameof(SendAndPurgeIoTHubMessages), null, 0,
                                    Path.GetFileName(fileName), Encoding.UTF8.GetString(decryptedFileMessageBody));
                                ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(true);
                                allMessagesSent = false;
                            }

                            // DeviceNotFound disconnects the hub and stops the flush, so later
                            // files are not tried.
                            if (incrementId.Status == MessageStatus.DeviceNotFound)
                            {
                                azure.IoTHub.Disconnect();
                                break;
                            }
                        }
                        else
                        {
                            Log.Info(LogEnum.Cloud_IotHubFileFailed, null, nameof(SendAndPurgeIoTHubMessages), null, 0, Path.GetFileName(fileName));
                        }

                    }
                    catch (Exception e)
                    {
                        // An exception marks the flush failed, but the next file is still tried.
                        Log.Error(LogEnum.Cloud_PurgeIoTHubMessagesFailure, null, nameof(SendAndPurgeIoTHubMessages), null, 0, fileName, e.Message, e.StackTrace);
                        allMessagesSent = false;
                    }
                }

                if (allMessagesSent)
                {
                    // Reported only after a flush in which no send failed.
                    networkStatusMonitor.Success(PushNotificationRegistrationRetryCount);
                }

                if (allMessagesSent || fileCount == 0)
                {
                    retVal = true;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Cancels the redisplay notification and clears its date. It then shows the compatibility
        /// push notification when State is non-empty and cancels it otherwise. The state, possibly
        /// null, is published in UpdateCompatibilityEvent.
        /// </summary>
        private void UpdateCompatibility(CompatibilityUtil compatibilityUpdate)
        {

            Log.Info(LogEnum.Cloud_CompatibilityUpdate, null, nameof(UpdateCompatibility), null, 0, compatibilityUpdate?.State);
            NotificationFactory.CancelNotification(NotificationFactory.CompatibilityWarningRedisplay);
            IAppDAO appDao = Repository.Get<IAppDAO>();
            appDao.AppData.CompatibilityRedisplayDate = null;
            appDao.SaveAsync();

            if (!string.IsNullOrEmpty(compatibilityUpdate?.State))
            {
                Log.Debug(LogEnum.Cloud_CompatibilityUpdateForState);
                NotificationFactory.ShowNotification(NotificationFactory.CompatibilityPushNotification, null, true,false);
            }
            else
            {
                NotificationFactory.CancelNotification(NotificationFactory.CompatibilityPushNotification);
            }

            ServiceUtil.Get<IEvent>().Publish<UpdateCompatibilityEvent, string>(compatibilityUpdate?.State);

        }

        /// <summary>
        /// Picks the verification key by setup state: the stored AliasMerlinDotNetAuthPublicKey
        /// certificate after setup, the key from setup data before. EncodedContent and Signature
        /// are decoded with standard Base64, and the signature is checked over the decoded content
        /// bytes. An exception from decoding or verification is logged and yields false.
        /// </summary>
        private bool ValidateSignature(IoTHubMessage message)
        {
            ISecurity security = ServiceUtil.Get<ISecurity>();
            string signKey;
            if (Repository.Get<IAppDAO>().AppData.SetupComplete)
            {
                signKey = security.RetrieveCertificate("AliasMerlinDotNetAuthPublicKey");
            }
            else
            {
                signKey = Repository.Get<ISetupDAO>().SetupData.MerlinDotNetAuthPublicKey;
            }

            Log.Info(LogEnum.Cloud_ValidateMessageWithSignature, null, nameof(ValidateSignature), null, 0, message.EncodedContent, message.Signature);
            try
            {
                var messageBytes = message.EncodedContent.Base64Decode();
                var signatureBytes = message.Signature.Base64Decode();

                return security.VerifySignature(
                    signKey,
                    messageBytes,
                    signatureBytes);
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Cloud_IotHubValidateError, e);
            }

            return false;
        }

        /// <summary>
        /// Attaches the message, twin and connectivity handlers once per instance. The flag is
        /// never reset, so repeated connects do not add duplicate handlers.
        /// </summary>
        private void SubscribeToIoTHubEvents()
        {
            if (!hasSubscribedToIoTEvents)
            {
                azure.IoTHub.OnMessageReceived += IoTHubReciever;
                azure.IoTHub.OnDeviceTwinUpdated += DesiredPropertiesChangeReceiver;
                ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().ConnectivityStatusChanged += OnConnectivityStatusChanged;
                hasSubscribedToIoTEvents = true;
                Log.Debug(LogEnum.Cloud_SubscribedToIotHubConnectivity);
            }
        }

        /// <summary>
        /// Runs in the background. When Connected or ConnectedReachable, it reconnects only if the
        /// hub is always connected or has a pending message. On any other status it disconnects the
        /// hub, but only on iOS.
        /// </summary>
        private void OnConnectivityStatusChanged(object sender, ConnectivityStatusChangedEventArgs args)
        {
            TaskUtil.FireAndForget(() =>
            {
                Log.Info(LogEnum.Cloud_ConnectivityStatusChanged, null, nameof(OnConnectivityStatusChanged), null, 0, args.ConnectivityStatus);
                if (args.ConnectivityStatus == ConnectivityStatus.Connected || args.ConnectivityStatus == ConnectivityStatus.ConnectedReachable)
                {
                    if (azure.IoTHub.AlwaysConnectedOrHasPendingMessage())
                    {
                        // The returned task is ignored, but ConnectToIoTHub already blocks until
                        // the attempt finishes.
                        ConnectToIoTHub(AzureData);
                    }
                    else
                    {
                        Log.Info(LogEnum.Cloud_NoneAlwaysConnectedOrHasPendingMessage, null, nameof(OnConnectivityStatusChanged), null, 0, nameof(OnConnectivityStatusChanged));
                    }
                }
                else
                {
                    try
                    {
                        if (ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().IsiOS)
                        {
                            azure.IoTHub.Disconnect();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(LogEnum.Cloud_IotHubConnectionFailure, null, nameof(OnConnectivityStatusChanged), null, 0, e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Before setup completes the id comes from setup data; afterwards it comes from app data.
        /// </summary>
        private int GetUserRecordId()
        {
            IAppData appData = Repository.Get<IAppDAO>().AppData;
            if (!appData.SetupComplete)
            {
                return Repository.Get<ISetupDAO>().SetupData.UserRecordId;
            }

            return appData.UserRecordId;
        }

        /// <summary>
        /// Sends one serialized message straight to the hub without the file queue, reconnecting
        /// first when disconnected. Returns true only for Success. Offline, a failed reconnect or a
        /// failed send return false, and nothing is stored here, so the caller keeps its own copy
        /// to retry.
        /// </summary>
        private bool SendIoTHubMessageDirectly(string serializedIoTHubMessage)
        {
            ConnectivityStatus connectivityStatus = ServiceUtil.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().GetConnectivityStatus(false);
            if (connectivityStatus == ConnectivityStatus.Connected || connectivityStatus == ConnectivityStatus.ConnectedReachable)
            {
                if (azure.IoTHub.Status == ConnectionStatus.Disconnected)
                {
                    Log.Info(LogEnum.Cloud_IotHubReconnectDirect);
                    if (ConnectToIoTHub(AzureData).GetAwaiter().GetResult() != Cytebex.Services.Platform.Azure.ConnectionStatus.Connected)
                    {
                        return false;
                    }
                }

                byte[] body = serializedIoTHubMessage.Utf8Encode();
                var incerementId = azure.IoTHub.SendMessageAsync(new Cytebex.Services.Platform.Azure.Message(body), true).GetAwaiter().GetResult();
                if (incerementId.Status == Cytebex.Services.Platform.Azure.MessageStatus.Success)
                {
                    Log.Debug(LogEnum.Cloud_IotHubPublished, null, nameof(SendIoTHubMessageDirectly), null, 0, incerementId.Status);
                    Log.Verify(LogEnum.Cloud_IotHubDeleted);
                    networkStatusMonitor.Success(PushNotificationRegistrationRetryCount);
                }
                else
                {
                    Log.Error(LogEnum.Cloud_IotHubUploadFailure, null, nameof(SendIoTHubMessageDirectly), null, 0, incerementId.Status, incerementId.Description);
                }

                return incerementId.Status == MessageStatus.Success;
            }

            return false;
        }

        /// <summary>
        /// Handles a signed credential refresh and replies with a receipt. A valid signature leads
        /// to strict parsing of the URL-safe Base64 content, and a zero Ts or an empty credential
        /// is treated as a format error. A message is accepted when its Ts is at least the stored
        /// one, so a repeat of the last accepted message is processed again. With 100 stored, Ts 90
        /// gets Expired and Ts 100 is processed. Receipts sent before a Ts is known carry -1.
        /// </summary>
        private void ProcessRelationshipRefreshMessage(JToken message)
        {
            Log.Verify(LogEnum.Cloud_ProcessRelationshipRefreshCredential);
            // Converted outside the try block, so a conversion failure reaches IoTHubReciever's
            // catch and no receipt is sent.
            var iotHubMessage = message.ToObject<IoTHubMessage>(TolerantJsonSerializer);

            try
            {
                if (ValidateSignature(iotHubMessage))
                {
                    Log.Verify(LogEnum.Cloud_SuccessfulValidationOfSignature);

                    IAppDAO appDao = Repository.Get<IAppDAO>();

                    var credentialMessage = JsonConvert.DeserializeObject<RelationshipRefreshMessage>(iotHubMessage.EncodedContent.Base64UrlSafeDecode().Utf8Decode(),new IntolerantSerializerSettings());

                    if (credentialMessage.Ts == 0 || string.IsNullOrEmpty(credentialMessage.ImdBondCredential))
                    {
                        throw new JsonException("Missing required field");
                    }

                    if (credentialMessage.Ts >= appDao.AppData.RelationshipRefreshCredentialTs)
                    {
                        // Validate credential prior to storing

                        string credentialIdentifier = ServiceUtil.Get<IConfigurationManager>().GetConfigurations().BondCredentialIdentifier;
                        // The credential is checked by extracting it with the configured
                        // identifier. Only a non-null result is stored, Base64-encoded, together
                        // with its Ts, and it is saved synchronously before the Success receipt.
                        byte[] credential = CredentialExtractor.ExtractCredential(credentialIdentifier, credentialMessage.ImdBondCredential.Base64UrlSafeDecode()?.Utf8Decode());

                        if (credential != null)
                        {
                            appDao.AppData.RelationshipRefreshCredential = credential.Base64Encode();                            
                            appDao.AppData.RelationshipRefreshCredentialTs = credentialMessage.Ts;
                            appDao.Save();

                            Log.Verify(LogEnum.Cloud_SuccessfullyExtractedCredential);

                            // Send successful receipt

                            SendRelationshipRefreshReceipt(ResultCode.Success, credentialMessage.Ts, iotHubMessage.CloudVerificationId);

                        }
                        else
                        {
                            Log.Verify(LogEnum.Cloud_FailedToValidateCredential);

                            // Send format error receipt

                            SendRelationshipRefreshReceipt(ResultCode.FormatError, credentialMessage.Ts, iotHubMessage.CloudVerificationId);
                        }
                    }
                    else
                    {
                        Log.Verify(LogEnum.Cloud_RejectedRelationshipRefreshTs);

                        // Send expired receipt

                        SendRelationshipRefreshReceipt(ResultCode.Expired, credentialMessage.Ts, iotHubMessage.CloudVerificationId);
                    }
                }
                else
                {
                    SendRelationshipRefreshReceipt(ResultCode.SignatureValidationFailed, -1, iotHubMessage.CloudVerificationId);
                }
            }
            catch (JsonException e)
            {
                Log.Verify(LogEnum.Cloud_JsonExceptionProcessingRelationshipRefresh, e);

                SendRelationshipRefreshReceipt(ResultCode.FormatError, -1, iotHubMessage.CloudVerificationId);
            }            
            catch (Exception e)
            {
                Log.Verify(LogEnum.Cloud_GeneralExceptionProcessingRelationshipRefresh, e);

                SendRelationshipRefreshReceipt(ResultCode.Unknown, -1, iotHubMessage.CloudVerificationId);
            }
        }

        /// <summary>
        /// Receipts travel through the normal queued path and carry the incoming
        /// CloudVerificationId.
        /// </summary>
        private void SendRelationshipRefreshReceipt(ResultCode resultCode, long messageTs, string cloudVerificationId)
        {
            var relationshipRefreshReceipt = new RelationshipRefreshReceipt
            {
                MessageTs = messageTs,
                ResultCode = resultCode
            };

            this.EnqueueAndSend(relationshipRefreshReceipt, cloudVerificationId);
        }

        /// <summary>
        /// Follows the same steps and receipt codes as ProcessRelationshipRefreshMessage, but
        /// compares against PatientAppIdentityRefreshCredentialTs. On success it saves the record
        /// string itself as the AliasPatientAppIdentityRecord certificate, which
        /// CreateAppLifeEvents attaches to each session record chunk.
        /// </summary>
        private void ProcessPatientAppIdentityRecordRefreshMessage(JToken message)
        {
            Log.Verify(LogEnum.Cloud_ProcessPatientAppIdentityRecordRefresh);
            // Converted outside the try block, as in the relationship handler, so a conversion
            // failure sends no receipt.
            var iotHubMessage = message.ToObject<IoTHubMessage>(TolerantJsonSerializer);

            try
            {
                if (ValidateSignature(iotHubMessage))
                {
                    Log.Verify(LogEnum.Cloud_SuccessfulValidationOfPatientAppIdentityRecordSignature);

                    IAppDAO appDao = Repository.Get<IAppDAO>();

                    var identityRecord = JsonConvert.DeserializeObject<patientAppIdentityRecordRefreshMessage>(iotHubMessage.EncodedContent.Base64UrlSafeDecode().Utf8Decode(), new IntolerantSerializerSettings());

                    if (identityRecord.Ts == 0 || string.IsNullOrEmpty(identityRecord.PatientAppIdentityRecord))
                    {
                        throw new JsonException("Missing required field");
                    }

                    if (identityRecord.Ts >= appDao.AppData.PatientAppIdentityRefreshCredentialTs)
                    {
                        // Validate credential prior to storing

                        string credentialIdentifier = ServiceUtil.Get<IConfigurationManager>().GetConfigurations().PatientAppIdentityRecordIdentifier;
                        byte[] credential = CredentialExtractor.ExtractCredential(credentialIdentifier, identityRecord.PatientAppIdentityRecord.Base64UrlSafeDecode()?.Utf8Decode());

                        if (credential != null)
                        {
                            ServiceUtil.Get<ISecurity>().SaveCertificate("AliasPatientAppIdentityRecord", identityRecord.PatientAppIdentityRecord);
                            appDao.AppData.PatientAppIdentityRefreshCredentialTs = identityRecord.Ts;
                            appDao.Save();

                            Log.Verify(LogEnum.Cloud_SuccessfullyRefreshedPatientAppIdentityRecord);

                            // Send successful receipt

                            SendPatientAppIdentityRecordRefreshReceipt(ResultCode.Success, identityRecord.Ts, iotHubMessage.CloudVerificationId);
                        }
                        else
                        {
                            Log.Verify(LogEnum.Cloud_FailedToValidatePatientAppIdentityRecord);

                            // Send format error receipt

                            SendPatientAppIdentityRecordRefreshReceipt(ResultCode.FormatError, identityRecord.Ts, iotHubMessage.CloudVerificationId);
                        }
                    }
                    else
                    {
                        Log.Verify(LogEnum.Cloud_RejectedPatientAppIdentityRecordRefreshTs);

                        // Send expired receipt

                        SendPatientAppIdentityRecordRefreshReceipt(ResultCode.Expired, identityRecord.Ts, iotHubMessage.CloudVerificationId);
                    }
                }
                else
                {
                    SendPatientAppIdentityRecordRefreshReceipt(ResultCode.SignatureValidationFailed, -1, iotHubMessage.CloudVerificationId);
                }
            }
            catch (JsonException e)
            {
                Log.Verify(LogEnum.Cloud_JsonExceptionProcessingPatientAppIdentityRecordRefresh, e);

                SendPatientAppIdentityRecordRefreshReceipt(ResultCode.FormatError, -1, iotHubMessage.CloudVerificationId);
            }
            catch (Exception e)
            {
                Log.Verify(LogEnum.Cloud_GeneralExceptionProcessingPatientAppIdentityRecordRefresh, e);

                SendPatientAppIdentityRecordRefreshReceipt(ResultCode.Unknown, -1, iotHubMessage.CloudVerificationId);
            }
        }

        /// <summary>
        /// Same as SendRelationshipRefreshReceipt, for identity record receipts.
        /// </summary>
        private void SendPatientAppIdentityRecordRefreshReceipt(ResultCode resultCode, long messageTs, string cloudVerificationId)
        {
            var credentialReceipt = new PatientAppIdentityRecordRefreshReceipt
            {
                MessageTs = messageTs,
                ResultCode = resultCode
            };

            this.EnqueueAndSend(credentialReceipt, cloudVerificationId);
        }
    }
}
