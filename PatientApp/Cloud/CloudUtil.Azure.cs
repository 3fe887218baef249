/*
 * Registers the phone with the cloud and brings up the cloud connections. ConnectToAzure posts the
 * phone profile only when no AzureId is stored or the phone data has changed. It copies the
 * returned credentials and remote settings into the Azure, remote config, platform config and app
 * DAOs, saves them, and then calls Connect. Connect runs in the background: it blocks on the IoT
 * Hub connection, then starts Insights logging, then queues a PhoneProfileChange event if one was
 * built. The private constructor resolves shared services and starts the log persistence thread,
 * and Initialize marks every stored session record ready to send.
 */
using Cytebex.Config;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.Platform.Azure;
using PatientApp.Data;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Web;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Cloud.SessionRecord;
using Cytebex.Services.Platform.Common.Extensions;
using System.Collections.Concurrent;
using Cytebex.Services.Platform.Logging;

namespace PatientApp.Cloud
{
    public partial class CloudUtil : ICloudFunctions, ICloudInsights, ICloudIoTHub, ICloudNotificationHub, ICloudSessionRecordUploader, ICloud
    {

        /// <summary>
        /// Read once at construction. SendPhoneProfile posts to this URL, and ConnectToAzure pins
        /// the certificate hash for it.
        /// </summary>
        private readonly string azureRegistrationUrl;
        private readonly IAzure azure;
        /// <summary>
        /// Used by ConvertLogEntryToDictionary to encrypt log arguments.
        /// </summary>
        private readonly ISecurity securityService;

        private volatile bool azureConnectInProgress;

        /// <summary>
        /// Set by SubscribeToIoTHubEvents, which ConnectToIoTHub calls inside iotHubConnectLock, so
        /// the IoT Hub and connectivity handlers attach only once per instance.
        /// </summary>
        private bool hasSubscribedToIoTEvents = false;

        /// <summary>
        /// Only reached through the Lazy behind SharedInstance. The persistence thread starts here,
        /// before Initialize or any connection, so entries passed to TrackLog are drained to disk
        /// from the start.
        /// </summary>
        private CloudUtil()
        {
            azure = ServiceUtil.Get<IAzure>();
            azureRegistrationUrl = ServiceUtil.Get<IConfigurationManager>().GetConfigurations().AzureRegistrationUrl;
            securityService = ServiceUtil.Get<ISecurity>();
            persistanceThread = StartPersistanceThread();
            persistanceThread.Start();
        }

        /// Called for initialization of platform functionality.
        public void Initialize()
        {
            ISessionRecordDAO sessionRecordDao = Repository.Get<ISessionRecordDAO>();

            // Flags every stored entry as ready, including ones EnqueueSessionRecord saved with
            // ReadyToSend false, because UploadSessionRecord refuses entries that are not ready.
            IEnumerable<SessionRecordEntry> sessionRecords = sessionRecordDao.GetAllSessionRecordEntries();
            foreach (SessionRecordEntry sessionRecord in sessionRecords)
            {
                if (!sessionRecord.ReadyToSend)
                {
                    sessionRecord.ReadyToSend = true;
                }
            }

            // The save is started without awaiting, so Initialize returns before the flags reach
            // storage.
            sessionRecordDao.SaveAsync();
        }

        /// <summary>
        /// Returns true when all steps ran without an exception. An offline phone, a null profile
        /// response or any failure in the copy and save steps throws, is logged under
        /// Cloud_ConnectToAzureFailure and yields false. A given currentPhoneData is sent and
        /// stored in place of the DAO's current phone data.
        /// </summary>
        public async Task<bool> ConnectToAzure(IPhoneData currentPhoneData = null)
        {
            try
            {
                IPhoneDAO phoneDao = Repository.Get<IPhoneDAO>();

                IAzureDAO azureDao = Repository.Get<IAzureDAO>();
                IRemoteConfigDAO remoteConfigDao = Repository.Get<IRemoteConfigDAO>();
                IRemotePlatformConfigDAO remotePlatformConfigDao = Repository.Get<IRemotePlatformConfigDAO>();
                IAppDAO appDao = Repository.Get<IAppDAO>();

                IAzureData azureData = azureDao.AzureData;
                IRemoteConfigData remoteConfigData = remoteConfigDao.RemoteConfigData;
                IRemotePlatformConfigData remotePlatformConfigData = remotePlatformConfigDao.RemotePlatformConfigData;
                var appData = appDao.AppData;
                var phoneDataToBeUpdated = currentPhoneData ?? phoneDao.CurrentPhoneData;
                IConfiguration configuration = ServiceUtil.Get<IConfiguration>();

                PhoneProfileChange phoneProfileChangeALE = null;

                // Registration runs only when the phone has no AzureId yet or PhoneDataChanged
                // reports a difference. Otherwise the stored credentials are reused and Connect
                // gets a null event, so no PhoneProfileChange is queued.
                if (azureData.AzureId == null || phoneDao.PhoneDataChanged(phoneDataToBeUpdated))
                {
                    if (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(false) != ConnectivityStatus.None)
                    {
                        Log.Info(LogEnum.Cloud_ConnectToAzure);
                        PhoneProfileResponse response = await SendPhoneProfile(phoneDataToBeUpdated);
                        // With a null response, an already registered phone still connects with
                        // its old credentials and queues the change event. The method then throws
                        // and so reports false.
                        if (response == null)
                        {
                            if (azureData.AzureId != null)
                            {
                                phoneProfileChangeALE = new PhoneProfileChange(phoneDataToBeUpdated, configuration.AutoTimeSetting(), phoneDataToBeUpdated.AppSwUpgradeStatus ?? ResultCode.AppSwUpgradeNA);
                                Connect(azureData, phoneProfileChangeALE);
                            }

                            throw new Exception("Azure phone profile response is null");
                        }

                        // When the response has no AzureData the stored credentials stay as they
                        // were, and only the remote settings below are replaced.
                        if (response.AzureData != null)
                        {
                            azureDao.AzureData.AzureId = response.AzureData.AzureId;
                            azureDao.AzureData.DeviceKey = response.AzureData.DeviceKey;
                            azureDao.AzureData.Hostname = response.AzureData.Hostname;
                            // The IoT Hub connection string is composed from host name, device id
                            // and device key. It is copied into the platform config so both stores
                            // hold the same value.
                            azureDao.AzureData.IoTHubConnectionString = $"HostName={response.AzureData.Hostname};DeviceId={response.AzureData.AzureId};SharedAccessKey={response.AzureData.DeviceKey}";
                            azureDao.AzureData.InstrumentationKey = response.AzureData.InstrumentationKey;
                            remotePlatformConfigDao.RemotePlatformConfigData.IoTHubConnectionString = azureDao.AzureData.IoTHubConnectionString;
                            remotePlatformConfigDao.RemotePlatformConfigData.InstrumentationKey = response.AzureData.InstrumentationKey;
                            azureDao.AzureData.NotificationHubName = response.AzureData.NotificationHubName;
                            azureDao.AzureData.NotificationHubConnectionString = response.AzureData.NotificationHubConnectionString;
                            azureDao.AzureData.NotificationHubTemplates = response.AzureData.NotificationHubTemplates;

                            // Register with azure if already have push notification token
                            if (!string.IsNullOrEmpty(appData.PushNotificationToken))
                            {
                                OnTokenRefresh(appData.PushNotificationToken);
                            }
                        }

                        // The fields below are copied without a null check, so a response whose
                        // RemoteConfigData is null throws here and the method returns false.
                        remoteConfigData.BleConfigParams = response.RemoteConfigData.BleConfigParams;
                        Log.Verify(LogEnum.Cloud_BluetoothReconnectConfig, null, nameof(ConnectToAzure), null, 0, remoteConfigData.BleConfigParams);

                        // Compatibility is compared by its string form. On a change the redisplay
                        // date is cleared so the compatibility reminder can be shown again.
                        if (response.RemoteConfigData.Compatibility?.ToString() != remoteConfigData.Compatibility?.ToString())
                        {
                            appData.CompatibilityRedisplayDate = null;
                        }
                        remoteConfigData.Compatibility = response.RemoteConfigData.Compatibility;
                        remoteConfigData.ContentUrls = response.RemoteConfigData.ContentUrls;
                        remoteConfigData.GTIN = response.RemoteConfigData.GTIN;
                        remoteConfigData.ServerEnvironmentData = response.RemoteConfigData.ServerEnvironmentData;
                        remoteConfigData.TechSupportContact = response.RemoteConfigData.TechSupportContact;
                        remoteConfigData.ActivationCodeLength = response.RemoteConfigData.ActivationCodeLength;
                        remoteConfigData.PairingTimeout = response.RemoteConfigData.PairingTimeout;
                        remoteConfigData.MaxQueueDepth = response.RemoteConfigData.MaxQueueDepth;
                        remoteConfigData.SessionRecordReceiptTimeout = response.RemoteConfigData.SessionRecordReceiptTimeout;
                        remoteConfigData.SyncDAO = response.RemoteConfigData.SyncDAO;
                        remoteConfigData.BatteryOptimizationRedisplayInterval = response.RemoteConfigData.BatteryOptimizationRedisplayInterval;
                        remoteConfigData.BleSessionConfirmation = response.RemoteConfigData.BleSessionConfirmation;
                        remoteConfigData.RegisterFunctionCertificatePublicHash = response.RemoteConfigData.RegisterFunctionCertificatePublicHash;
                        // Registers the new certificate public hash against the registration URL,
                        // so later requests to that URL are checked against it.
                        ServiceUtil.Get<IWeb>().AddUrlwithRenewedPublicKeyHash(ServiceUtil.Get<IConfigurationManager>().GetConfigurations().AzureRegistrationUrl, remoteConfigData.RegisterFunctionCertificatePublicHash);
                        remotePlatformConfigData.ConnectivityCheckTimeout = response.RemoteConfigData.ConnectivityCheckTimeout;
                        remotePlatformConfigData.ConnectivityCheckURI = response.RemoteConfigData.ConnectivityCheckURI;
                        remotePlatformConfigData.ConnectivityCheckRetryCount = response.RemoteConfigData.ConnectivityCheckRetryCount;
                        remotePlatformConfigData.HTTPPingInitialDelay = response.RemoteConfigData.HTTPPingInitialDelay;
                        remotePlatformConfigData.HTTPRequestRetryCount = response.RemoteConfigData.HTTPRequestRetryCount;
                        remotePlatformConfigData.MinAvailableStorage = response.RemoteConfigData.MinAvailableStorage;
                        remotePlatformConfigData.AzureConfig = response.RemoteConfigData.AzureConfig;

                        Log.Debug(LogEnum.Cloud_InitialFetchPhoneProfileData, null, nameof(ConnectToAzure), null, 0, phoneDataToBeUpdated, phoneDao.PreviousPhoneData);
                        Log.Verify(LogEnum.Cloud_MinStorageChangeMessage, null, nameof(ConnectToAzure), null, 0, remotePlatformConfigData.MinAvailableStorage);
                        // The event is built before the upgrade status is reset, so it carries the
                        // status being reported. The status is then set to AppSwUpgradeNA in the
                        // stored phone data and in the copy about to be saved, so the next profile
                        // does not report the same upgrade again.
                        phoneProfileChangeALE = new PhoneProfileChange(phoneDataToBeUpdated, configuration.AutoTimeSetting(), phoneDataToBeUpdated.AppSwUpgradeStatus ?? ResultCode.AppSwUpgradeNA);
                        if (Repository.Get<IPhoneDAO>().CurrentPhoneData.AppSwUpgradeStatus != ResultCode.AppSwUpgradeNA)
                        {
                            Repository.Get<IPhoneDAO>().CurrentPhoneData.AppSwUpgradeStatus = ResultCode.AppSwUpgradeNA;
                            phoneDataToBeUpdated.AppSwUpgradeStatus = ResultCode.AppSwUpgradeNA;
                        }
                        // Phone data is updated and the four DAOs are saved one after another, all
                        // before Connect runs.
                        phoneDao.UpdatePhoneData(phoneDataToBeUpdated);
                        await remoteConfigDao.SaveAsync();
                        await azureDao.SaveAsync();
                        await remotePlatformConfigDao.SaveAsync();
                        await appDao.SaveAsync();
                    }
                    else
                    {
                        // Offline: the Tnc, Faq and Demo content URLs are cleared before the
                        // method fails.
                        if (remoteConfigData.ContentUrls != null)
                        {
                            remoteConfigData.ContentUrls.Tnc = null;
                            remoteConfigData.ContentUrls.Faq = null;
                            remoteConfigData.ContentUrls.Demo = null;
                        }

                        throw new Exception("No internet connection available, cannot connect to Azure");
                    }

                }

                // Reached both with and without a registration. phoneProfileChangeALE is null when
                // no registration happened.
                Connect(azureData, phoneProfileChangeALE);
                ServiceUtil.Get<IMerlinDotNet>().ServerEnvironment = remoteConfigData.ServerEnvironmentData;
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.Cloud_ConnectToAzureFailure, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns at once. Inside the background task the IoT Hub connect is awaited
        /// synchronously, so Insights starts and the event is queued only after the connection
        /// attempt finishes. EnqueueAndSend persists the event even if that attempt failed, so it
        /// can be sent later.
        /// </summary>
        private void Connect(IAzureData azureData, PhoneProfileChange phoneProfileChangeALE)
        {
            TaskUtil.FireAndForget(() =>
            {
                // blocking call - we need to wait until it completes
                ConnectToIoTHub(azureData).GetAwaiter().GetResult();
                InitializeInsights(azureData);
                if (phoneProfileChangeALE != null)
                {
                    EnqueueAndSend(phoneProfileChangeALE);
                }
            });
        }
    }
}
