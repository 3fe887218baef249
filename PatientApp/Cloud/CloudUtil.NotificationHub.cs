/*
 * Registers the push token with the notification hub and reacts to incoming pushes. A new token is
 * saved and registered in a background task that retries. A push may start a Bluetooth session and
 * show a local notification, then runs either a log upload alone, when the payload matches a hash
 * of the AzureId, or a full sync. The full sync reconnects the hub on iOS, flushes queued
 * messages, retries session records and uploads logs. The last successful IoT Hub connection time
 * is also recorded here.
 */
using Cytebex.Config;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.IMD;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.Platform.Azure;
using Cytebex.Services.Platform.Background;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.LocalNotification;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.SystemMonitor;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Features.Shared;
using PatientApp.Utilities;
using System;
using System.Linq;
using Cytebex.Services.Platform.Event;
using System.Security.Cryptography;
using System.Threading;

namespace PatientApp.Cloud
{
    public partial class CloudUtil
    {
        /// <summary>
        /// Guarded by pushNotificationRegistrationLock, so at most one registration task runs.
        /// </summary>
        private bool registrationInProgress;
        /// <summary>
        /// Registration tries up to 10 times; the constant is also passed to
        /// networkStatusMonitor.Success.
        /// </summary>
        public const int PushNotificationRegistrationRetryCount = 10;
        /// <summary>
        /// Milliseconds slept after each failed attempt, so ten failures spend 30 seconds waiting.
        /// </summary>
        public const int PushNotificationRegistrationRetryDelay = 3000;

        /// <summary>
        /// Gets a value indicating whether this instance is push notification token registered.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is push notification token registered; otherwise, <c>false</c>.
        /// </value>
        public bool IsPushNotificationTokenRegistered
        {
            get
            {
                return Repository.Get<IAppDAO>().AppData.PushNotificationTokenRegistered;
            }
        }

        /// <summary>
        /// Called when token refreshed.
        /// </summary>
        /// <param name="tokenString">The token string.</param>
        public void OnTokenRefresh(string tokenString)
        {
            // Null, empty or unchanged tokens are ignored. A new token is saved with the
            // registered flag cleared before registration starts, so a failed registration leaves
            // it unregistered for a later RegisterPushNotificationToken call.
            IAppDAO appDao = Repository.Get<IAppDAO>();
            IAppData appData = appDao.AppData;
            Log.Info(LogEnum.Cloud_TokenRefresh, null, nameof(OnTokenRefresh), null, 0, appData.PushNotificationToken, tokenString);

            if (!string.IsNullOrEmpty(tokenString) &&
                !tokenString.Equals(appData.PushNotificationToken, StringComparison.InvariantCulture))
            {
                Log.Info(LogEnum.Cloud_TokenRefreshedWithNewToken, null, nameof(OnTokenRefresh), null, 0, tokenString);
                appData.PushNotificationToken = tokenString;
                appData.PushNotificationTokenRegistered = false;
                appDao.SaveAsync();
                RegisterPushNotificationToken();
            }
        }

        /// <summary>
        /// Registers the push notification token.
        /// </summary>
        public void RegisterPushNotificationToken()
        {
            // Check-and-set under the lock. A call made while a registration runs returns at once
            // and is not queued.
            lock (pushNotificationRegistrationLock)
            {
                if (registrationInProgress == true)
                {
                    return;
                }

                registrationInProgress = true;
            }

            TaskUtil.FireAndForget(() =>
            {
                try
                {
                    // Registration needs an AzureId and a token, and is skipped when already
                    // registered. Each of these exits still passes through finally, which clears
                    // the in-progress flag.
                    if (string.IsNullOrEmpty(this.AzureData.AzureId))
                    {
                        Log.Error(LogEnum.Cloud_PushTokenRegistrationFailedAzureId);
                        return;
                    }

                    IAppDAO appDao = Repository.Get<IAppDAO>();
                    IAppData appData = appDao.AppData;
                    if (appData.PushNotificationTokenRegistered)
                    {
                        return;
                    }
                    if (string.IsNullOrEmpty(appData.PushNotificationToken))
                    {
                        Log.Error(LogEnum.Cloud_PushTokenRegistrationFailedToken);
                        return;
                    }


                    for (int i = 1; i <= PushNotificationRegistrationRetryCount; i++)
                    {
                        Log.Debug(LogEnum.Cloud_TokenRegistration, null, nameof(RegisterPushNotificationToken), null, 0, i);

                        // Registers the token for the AzureId with the hub name, connection string
                        // and templates stored by ConnectToAzure. On success the flag is saved
                        // synchronously.
                        if (azure.NotificationHub.Register(AzureData.NotificationHubName,
                            AzureData.NotificationHubConnectionString,
                            appData.PushNotificationToken,
                            AzureData.AzureId,
                            AzureData.NotificationHubTemplates))
                        {
                            Log.Info(LogEnum.Cloud_TokenRegistered);
                            appData.PushNotificationTokenRegistered = true;
                            appDao.Save();
                            return;
                        }

                        Thread.Sleep(TimeSpan.FromMilliseconds(PushNotificationRegistrationRetryDelay));
                    }
                }
                finally
                {
                    lock (pushNotificationRegistrationLock)
                    {
                        registrationInProgress = false;
                    }
                }
            });
        }

        /// <summary>
        /// Pushes the notification received.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="body">The body.</param>
        /// <param name="payload">The payload.json extra payload.</param>
        public void PushNotificationReceived(string title, string body, string payload, bool silent)
        {
            // Starts a Bluetooth session with the stored public key and BLE parameters when setup
            // is complete, Bluetooth is on and the device is not in service. It then cancels the
            // permission reminder that fits the Android version. A local notification is shown
            // only for a non-silent push with a title. The remaining work runs through
            // PerformBackgroundSafeTask.
            Log.Verify(LogEnum.Cloud_NotificationReceived, null, nameof(PushNotificationReceived), null, 0, title, body, payload, silent);
            ILocalNotification localNotification = ServiceUtil.Get<ILocalNotification>();
            IDevice imdDevice = ServiceUtil.Get<IDevice>();
            if (Repository.Get<IAppDAO>().AppData.SetupComplete && imdDevice.BluetoothEnabled
                                                                && !imdDevice.InService)
            {
                string signKey = ServiceUtil.Get<ISecurity>()
                        .RetrieveCertificate("AliasMerlinDotNetAuthPublicKey");

                BleConfigParams bleConfigParams = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;
                imdDevice.StartBluetoothSession(
                        signKey,
                        bleConfigParams
                    );

                if (ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater)
                {
                    NotificationFactory.CancelNearbyDevicesPermissionOffNotificationIfNeeded();
                }
                else
                {
                    NotificationFactory.CancelLocationServiceOffNotificationIfNeeded();
                }

            }


            if (!silent && !string.IsNullOrEmpty(title))
            {
                localNotification.Show(new Notification(0, title, body));
            }
           

            if (IsUploadLogsOnly(payload))
            {
                ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(OnPushNotificationUploadLogsOnly);
            }
            else
            {
                ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(OnPushNotificationReceived);
            }
        }

        private void OnPushNotificationUploadLogsOnly()
        {
            ServiceUtil.Get<ICloud>().UploadAndPurgeLogs();
        }

        /// <summary>
        /// Compares the payload with the lowercase hex SHA-1 of the AzureId reversed. For AzureId
        /// abc, the 40-character hash of cba must equal the payload exactly.
        /// </summary>
        private bool IsUploadLogsOnly(string key)
        {
            char[] charArray = AzureData.AzureId.ToCharArray();
            Array.Reverse(charArray);
            var reversedId = new string(charArray);

            SHA1Managed sha1Managed = new SHA1Managed();
            var id =
                string.Concat(sha1Managed.ComputeHash(System.Text.Encoding.UTF8.GetBytes(reversedId))
                    .Select(b => b.ToString("x2")));

            bool isUploadLogsOnly = key.Equals(id, StringComparison.Ordinal);
            return isUploadLogsOnly;
        }

        /// <summary>
        /// The order matters. On iOS the hub is reconnected first so the flush finds a connection,
        /// and the flush passes false so it is not skipped. Pending session records are then
        /// retried, and logs are uploaded unless InsightsPNUploadTrigger is false. Android logs
        /// network use and rechecks location permission. iOS publishes a Bluetooth-off event when
        /// setup is complete and Bluetooth permission is missing.
        /// </summary>
        private void OnPushNotificationReceived()
        {
            ICloud cloud = ServiceUtil.Get<ICloud>();
            IConfiguration configuration = ServiceUtil.Get<IConfiguration>();
            ISystemMonitor systemMonitor = ServiceUtil.Get<ISystemMonitor>();
            
            NotificationFactory.CancelLocationServiceOffNotificationIfNeeded();
            NotificationFactory.CancelNearbyDevicesPermissionOffNotificationIfNeeded();
            if (configuration.IsiOS)
            {
                ReconnectToIoTHub();
            }
            cloud.SendAndPurgeIoTHubMessages(false);
            cloud.RetryPendingSessionRecordUploads();
            if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.InsightsPNUploadTrigger ?? true)
            {
                cloud.UploadAndPurgeLogs();
            }

            if (configuration.IsAndroid)
            {
                ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.LocationAlways); //Ensure notification shows if that permission is no longer enabled in Android 11
                var networkUsage = systemMonitor.NetworkDataConsumption;
                Log.Info(LogEnum.Cloud_NetworkUsagePast24, null, nameof(OnPushNotificationReceived), null, 0, networkUsage.CellularUsagePast24Hours,
                    networkUsage.WifiUsagePast24Hours);
                Log.Info(LogEnum.Cloud_NetworkUsagePast7Days, null, nameof(OnPushNotificationReceived), null, 0, networkUsage.CellularUsagePastWeek,
                    networkUsage.WifiUsagePastWeek);
            }
            else if (configuration.IsiOS)
            {
                if (Repository.Get<IAppDAO>().AppData.SetupComplete && !ServiceUtil.Get<IDevice>().HasBluetoothPermission)
                {
                    Log.Info(LogEnum.BLE_Perm_Bluetooth);
                    ServiceUtil.Get<IEvent>().Publish<BluetoothStateChangedEvent, bool>(false);
                }
            }
            // Available storage is logged in millions of bytes rounded to two places, so
            // 2,345,678,901 bytes gives 2345.68.
            Log.Info(LogEnum.Cloud_DirectorySizeAvailableStorage, null, nameof(OnPushNotificationReceived), null, 0, systemMonitor.DocumentDirectorySize,
            Math.Round(systemMonitor.AvailableStorageSize / 1000000.0, 2));
        }

        /// <summary>
        /// Reconnect to IoTHub if it has been more than 30 minutes since the last PN or if there is no timestamp for the last PN
        /// </summary>
        private void ReconnectToIoTHub()
        {
            // 30 minutes is 1,800,000 ms. A push 1,000,000 ms after the last one does not
            // reconnect, one after 2,000,000 ms does, and so does the first push with no stored
            // time. The time of this push is saved on every call.
            IAppDAO appDao = Repository.Get<IAppDAO>();
            long? lastPnReceivedDate = Repository.Get<IAppDAO>().AppData.LastPushNotificationReceivedDate;
            if (!lastPnReceivedDate.HasValue || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastPnReceivedDate > TimeSpan.FromMinutes(30).TotalMilliseconds)
            {
                Log.Info(LogEnum.Cloud_ReconnectingToIoT);
                var status = ServiceUtil.Get<IAzure>().IoTHub.Connect(Repository.Get<IAzureDAO>().AzureData.IoTHubConnectionString, true).GetAwaiter().GetResult();
                ServiceUtil.Get<ICloud>().UpdateLastIoTHubConnectionSuccessfulTimestamp(status);
            }

            appDao.AppData.LastPushNotificationReceivedDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            appDao.SaveAsync();
        }

        /// <summary>
        /// Only Connected records the time; any other status leaves the previous value.
        /// </summary>
        public void UpdateLastIoTHubConnectionSuccessfulTimestamp(ConnectionStatus Status)
        {            
            if (Status == ConnectionStatus.Connected)
            {
                IAppDAO appDao = Repository.Get<IAppDAO>();
                appDao.AppData.LastIoTHubConnectionSuccessfulTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                appDao.SaveAsync();
                Log.Info(LogEnum.Cloud_UpdateLastIoTHubConnectionSuccessfulTimestamp, null, nameof(UpdateLastIoTHubConnectionSuccessfulTimestamp), null, 0, appDao.AppData.LastIoTHubConnectionSuccessfulTimestamp);
            }
        }
    }
}
