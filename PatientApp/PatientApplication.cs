/*
 * Coordinates the application's lifecycle and its reactions to platform events: launch, start,
 * foreground and background transitions, Bluetooth state, device advertisements, bond loss,
 * permission grants, connectivity and language changes. One lazily created instance is reached
 * through SharedInstance. OnInitialized initializes the web, device, PIM and cloud services,
 * records the upgrade status and subscribes the handlers that the rest of the class relies on.
 * OnStart then starts Bluetooth monitoring once setup is complete, and blocks until
 * CheckPhoneProfile's Azure connect and locale attempt finishes. Persistent state is read and
 * saved through DAOs from Repository, and much of the work runs on background tasks through
 * TaskUtil.FireAndForget, so it finishes after the calling handler returns.
 */
using Cytebex.Config;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Azure;
using Cytebex.Services.Platform.Background;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.File;
using CytebexServicesLocalNotification = Cytebex.Services.Platform.LocalNotification;
using Cytebex.Services.Platform.Localize;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.Security.Data;
using Cytebex.Services.Platform.Security.Shared;
using Cytebex.Services.Platform.SystemMonitor;
using Cytebex.Services.Platform.Web;
using Newtonsoft.Json;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Cloud.SessionRecord;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Data.Storage;
using PatientApp.Features.Base;
using PatientApp.Features.History;
using PatientApp.Features.Shared;
using PatientApp.PIM;
using PatientApp.PIM.Data;
using PatientApp.PIM.DeviceProfileExecution;
using PatientApp.PIM.Profiles;
using PatientApp.Resources.Localization;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static PatientApp.Utilities.NavigationHelper;

namespace PatientApp
{
    public class PatientApplication
    {
        /// <summary>
        /// With PublicationOnly, several threads reading Value at once may each run the factory,
        /// but only the first finished instance is stored and handed to every caller. The
        /// constructor is empty, so a surplus instance has no side effects.
        /// </summary>
        private static readonly Lazy<PatientApplication> instance = new Lazy<PatientApplication>(() => new PatientApplication(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The first read constructs the instance. Every later read returns that same object.
        /// </summary>
        public static PatientApplication SharedInstance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Serializes the background cleanup in BondLost. When a second bond-loss event queues
        /// behind a finished run, it sees IsPaired false and BondLostResultCode null, and returns
        /// without repeating the cleanup.
        /// </summary>
        private readonly object bondLostLock = new object();

        /// <summary>
        /// Unix seconds at which a service-app advertisement was first seen in the current
        /// detection window, or null when no window is open. OnDeviceDiscovered reads, sets and
        /// clears it.
        /// </summary>
        private long? serviceAppDetectionTimestamp;

        // The instance returned by Lazy<T> is based on a static factor method, which can be viewed as one
        // big constructor that runs in a thread-safe manner independent of other threads.
        private PatientApplication()
        {

        }

        /// <summary>
        /// Set only at the very end of OnInitialized, so it stays false if any earlier step throws.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Set at the end of OnStart, after the background-launch branch has run.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Assigned from outside this class. It must be set before ShowInitialScreen is called,
        /// because that method navigates with it.
        /// </summary>
        public INavigationService NavigationService { get; set; }

        /// <summary>
        /// Each step depends on the ones before it. Services are initialized before the cloud
        /// service is used. The upgrade check runs before connectivity and event handlers are
        /// attached. IsInitialized is set only after all handlers are wired, and the total elapsed
        /// milliseconds are logged last.
        /// </summary>
        public void OnInitialized()
        {
            Log.Debug(LogEnum.OnInitializedSequence, null);

            // Crash fix ++  https://forums.xamarin.com/discussion/110096/xamarin-forms-no-data-is-available-for-the-requested-token#latest
            InitArabicCalendarCrashFix();
            InitThaiCalendarCrashFix(); // https://forums.xamarin.com/discussion/181555/xamarin-forms-3-1-0-crashes-if-device-country-time-is-set-to-thailand

            // Start of the timing that is logged as OnInitializedTime in milliseconds.
            DateTimeOffset startTime = DateTimeOffset.UtcNow;

            ServiceUtil.Get<ISystemMonitor>().GetVersionTrackInfo();
            // Must run before the ICloud work below, since it initializes the web, device, PIM and
            // cloud services in that order.
            InitializeServices();
            Log.Info(LogEnum.AppLaunch, null, FileStorage.SharedInstance.InitLog);

            ICloud cloudService = ServiceUtil.Get<ICloud>();
            // Runs off the launch path. When no instrumentation key is stored, both the Insights
            // key setup and the log upload are skipped.
            TaskUtil.FireAndForget(()  =>
            {
                string instrumentationKey = Repository.Get<IAzureDAO>().AzureData.InstrumentationKey;
                if (instrumentationKey != null)
                {
                    ServiceUtil.Get<IAzure>().Insights.SetInstrumentationKey(instrumentationKey);
                    cloudService.UploadAndPurgeLogs();
                }
            });

            // Compares the stored previous app version with the running one and records
            // AppSwUpgradeStatus before any handler can use the phone data.
            CheckForUpgrade();

            // The handler is attached before the status query on the next line, so a change
            // reported by that query reaches OnConnectivityStatusChanged.
            ServiceUtil.Get<IConfiguration>().ConnectivityStatusChanged += OnConnectivityStatusChanged;

            ServiceUtil.Get<IConfiguration>().GetConnectivityStatus(true);

            IEvent eventService = ServiceUtil.Get<IEvent>();
            // These three subscriptions drive Bluetooth notifications, profile execution on
            // advertisements, and the bond-loss cleanup in this class.
            eventService.Subscribe<BluetoothStateChangedEvent, bool>(OnBluetoothStateChanged);
            eventService.Subscribe<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(OnDeviceDiscovered);
            eventService.Subscribe<BondLostEvent, ResultCode>(BondLost);

            // Only a LocationAlways grant after setup does anything in OnPermissionGranted.
            eventService.Subscribe<PermissionGrantedEvent, AppPermission>(OnPermissionGranted);

            //Update UI
            eventService.Subscribe<LanguageChangedEvent>(OnLanguageChanged, ThreadOption.UIThread);


            // Each successful session-record upload marks the history entry with the same
            // timestamp as successful.
            cloudService.SessionRecordUploaded += UpdateHistoryEntry;

            IPhoneData phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;
            // Logs the current app model, OS and app version from the phone data.
            Log.Info(LogEnum.AppStatus, null, phoneData.AppModel, phoneData.Os, phoneData.AppVer);

            IsInitialized = true;

            Log.Info(LogEnum.OnInitializedTime, null, DateTimeOffset.UtcNow.Subtract(startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Monitoring starts only after setup is complete. CheckPhoneProfile blocks this caller
        /// until its background Azure and locale work ends. On Android, missing local notifications
        /// are rescheduled in the background. A background launch also raises status notifications,
        /// ensures the push token is registered and cancels the compatibility push notification.
        /// Elapsed time is logged last.
        /// </summary>
        public async void OnStart(bool isLaunchingToForeground)
        {
            Log.Debug(LogEnum.OnStartSequence, null, isLaunchingToForeground);

            DateTimeOffset startTime = DateTimeOffset.UtcNow;
            IAppDAO appDAO = Repository.Get<IAppDAO>();

            // Before setup completes there is nothing paired to monitor, so no Bluetooth session
            // is started.
            if (appDAO.AppData.SetupComplete)
            {
                StartContinuousMonitoring();
            }

            // Blocks until the Azure connect and localization attempt finishes, whether or not it
            // succeeds.
            CheckPhoneProfile();

            // An exact string comparison, so only an OS name reported as exactly "Android" takes
            // this path.
            if (ServiceUtil.Get<IConfiguration>().MobileDeviceOSName == "Android")
            {
                TaskUtil.FireAndForget(() => CheckLocalNotificationRescheduling());
            }

            // The path for a launch that does not bring the app to the foreground.
            if (!isLaunchingToForeground)
            {
                // Background launch
                bool appInBackground = ServiceUtil.Get<ISystemMonitor>().IsScreenOff;

                CheckAndDisplayNotifications();

                CheckAndRegisterPushNotificationToken();

                // Clears any compatibility push notification already shown by the system.
                NotificationFactory.CancelNotification(NotificationFactory.CompatibilityPushNotification);
            }
            // Set whether the launch is in the foreground or the background.
            IsStarted = true;

            Log.Info(LogEnum.OnStartTime, null, DateTimeOffset.UtcNow.Subtract(startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Records and saves the foreground timestamp. It clears notifications that no longer
        /// apply, re-raises the compatibility and terms prompts when due, checks the system and
        /// time zone, and resets PIM's background connection interval. Once an Azure id exists it
        /// runs due profiles and pending uploads. AppForegroundedEvent is published and the
        /// push-token check runs after all of that.
        /// </summary>
        public async void OnForegrounded()
        {
            Log.Debug(LogEnum.OnForegroundedSequence, null);
            Log.Verify(LogEnum.BackgroundToForeground, null, "n/a");

            IAppDAO appDAO = Repository.Get<IAppDAO>();
            // Unix milliseconds, appended on every foregrounding and saved at once, so the list
            // keeps growing with each transition.
            appDAO.AppData.AppForegroundedTimestamps.Add(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            appDAO.Save();

            IEvent eventService = ServiceUtil.Get<IEvent>();
            NotificationFactory.CancelLocationServiceOffNotificationIfNeeded();

            NotificationFactory.CancelNearbyDevicesPermissionOffNotificationIfNeeded();

            // Republishes the current compatibility state, which can be null when remote config
            // has no Compatibility entry.
            if (ShowCompatibility)
            {
                eventService.Publish<UpdateCompatibilityEvent, string>(Repository.Get<IRemoteConfigDAO>().RemoteConfigData.Compatibility?.State);
            }

            if (ShowTerms)
            {
                eventService.Publish<UpdateTermsEvent>();
            }

            ServiceUtil.Get<ISystemMonitor>().CheckSystem();

            CheckTimezoneAndRescheduleIfNecessary();

            ServiceUtil.Get<IPIM>().ResetBackgroundConnectionAttemptIntervalControl(BackgroundConnectionResetTrigger.BackgroundToForeground);

            // An empty AzureId means the app isn't registered with the cloud yet, so profile
            // execution and every upload are skipped.
            if (!string.IsNullOrEmpty(Repository.Get<IAzureDAO>().AzureData.AzureId))
            {
                // Due profiles are evaluated before the session-record and IoT Hub uploads are
                // queued.
                EvaluateDueProfilesAndExecute();
                EvaluatePendingUploadsAndExecute();
                EvaluateIoTHubMessageUploadsAndExecute();
            }

            ServiceUtil.Get<IEvent>().Publish<AppForegroundedEvent>();

            CheckAndRegisterPushNotificationToken();
        }

        /// <summary>
        /// Mirrors OnForegrounded: it appends and saves a Unix-millisecond timestamp, then
        /// publishes AppBackgroundedEvent.
        /// </summary>
        public void OnBackgrounded()
        {
            Log.Debug(LogEnum.OnBackgroundedSequence, null);
            Log.Verify(LogEnum.ForegroundToBackground, null, "n/a");

            IAppDAO appDAO = Repository.Get<IAppDAO>();
            appDAO.AppData.AppBackgroundedTimestamps.Add(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            appDAO.Save();

            ServiceUtil.Get<IEvent>().Publish<AppBackgroundedEvent>();
        }

        /// <summary>
        /// Logs the AES key retrieved or generated under the AliasAesExternal alias, encrypted with
        /// EcEncrypt using the app's EC key pair and a stored certificate. Certificates are tried
        /// in this order: the saved auth certificate, the saved setup certificate, then the
        /// configured setup key. The configured key is saved under the setup tag, so the next call
        /// finds it at the second step.
        /// </summary>
        public void LogEncryptionKeys()
        {
            ISecurity securityService = ServiceUtil.Get<ISecurity>();
            byte[] aesKey = securityService.RetrieveOrGenerateAesKey("AliasAesExternal");
            // This tag is reassigned when falling back, and whichever tag holds the chosen
            // certificate is the one passed to EcEncrypt.
            string encryptionCertificateTag = "AliasMerlinDotNetAuthPublicKey";

            // Try saved cert first
            string publicKeyCertificate = securityService.RetrieveCertificate(encryptionCertificateTag);
            if (publicKeyCertificate == null)
            {
                encryptionCertificateTag = "AliasMerlinDotNetSetupPublicKey";

                // Try cert with setup public key next
                publicKeyCertificate = securityService.RetrieveCertificate(encryptionCertificateTag);
                if (publicKeyCertificate == null)
                {
                    // Try configured cert last
                    publicKeyCertificate = ServiceUtil.Get<IConfigurationManager>().GetConfigurations().MerlinDotNetSetupPublicKey;
                    // Persisted so later calls find the certificate without reading configuration
                    // again.
                    securityService.SaveCertificate(encryptionCertificateTag, publicKeyCertificate);
                }
            }
            
            var payload = securityService.EcEncrypt("AliasAppEcKeyPair", encryptionCertificateTag, new[] { aesKey });
            // Only one key is passed to EcEncrypt, so the first element of EncryptedData is the
            // whole encrypted payload.
            string encryptedPayload = payload.EncryptedData[0].Base64Encode();
            string randomSeed = payload.RandomSeed.Base64Encode();
            string appEcPublicKey = ServiceUtil.Get<ISecurity>().EcRawPublicKey("AliasAppEcKeyPair");
            // Always null in this method, and passed into the record as is.
            string newIMDPublicKeyAle = null;

            IAppData appData = Repository.Get<IAppDAO>().AppData;
            // Until setup completes, the user record id comes from the setup data instead of the
            // app data.
            int userRecordId = appData.SetupComplete ? appData.UserRecordId : Repository.Get<ISetupDAO>().SetupData.UserRecordId;
            var keys = new UserEncryptionKeys(encryptedPayload, randomSeed, appEcPublicKey, userRecordId, newIMDPublicKeyAle);
            // The record is serialized with Json.NET and written through Log.Init.
            Log.Init(LogEnum.Encryption, null, args: JsonConvert.SerializeObject(keys));
        }

        /// <summary>
        /// Runs the Azure connect and the localization on a background task and blocks the caller
        /// until it finishes. The caller waits with Monitor on a per-call lock object, using the
        /// profileChecked flag. The outer lock on this instance serializes the background work of
        /// overlapping calls, such as one from OnStart and one from InternetOffRecovery.
        /// </summary>
        public void CheckPhoneProfile()
        {
            // Created per call, so each waiting caller is woken only by its own background task.
            var synchronizingLock = new object();
            bool profileChecked = false;

            TaskUtil.FireAndForget(() =>
            {
                // Overlapping calls run their connect and localize work one after another.
                lock(this)
                {
                    DateTimeOffset startTime = DateTimeOffset.UtcNow;
                    var configurationService = ServiceUtil.Get<IConfiguration>();
                    // Detached before each attempt so the recovery handler is attached at most
                    // once. It is attached again only when the Azure connect or the localization
                    // failed, so the next ConnectedReachable status retries both.
                    configurationService.ConnectivityStatusChanged -= InternetOffRecovery;

                    // Waits synchronously on the async calls. This is done on the background task,
                    // and the caller keeps waiting on synchronizingLock until the flag is set.
                    bool connectToAzureSuccessful = ServiceUtil.Get<ICloud>().ConnectToAzure().GetAwaiter().GetResult();
                    bool localizeAsyncSuccessful = LocalizeAsync(ServiceUtil.Get<ILocalize>().PlatformLocale).GetAwaiter().GetResult();
                    // Both must succeed. If either fails, the recovery handler is attached so the
                    // next ConnectedReachable status retries both.
                    if (!connectToAzureSuccessful || !localizeAsyncSuccessful)
                    {
                        configurationService.ConnectivityStatusChanged += InternetOffRecovery;
                    }

                    Log.Info(LogEnum.CheckPhoneProfileTime, GetType().Name, (DateTimeOffset.UtcNow.Subtract(startTime).TotalMilliseconds));

                    // The flag is set under the same lock before Pulse. A caller that hasn't
                    // reached Wait yet then sees true and never waits, so the pulse can't be
                    // missed.
                    lock (synchronizingLock)
                    {
                        profileChecked = true;
                        Monitor.Pulse(synchronizingLock);
                    }
                }
            });

            lock (synchronizingLock)
            {
                // The loop rechecks the flag after each wake-up, and skips waiting entirely when
                // the task finished first.
                while (!profileChecked)
                {
                    Monitor.Wait(synchronizingLock);
                }
            }
        }

        /// <summary>
        /// Returns true when strings were downloaded or no update was needed. When the system
        /// locale changed or an update was flagged, it downloads strings, falling back to
        /// remembered locale mappings or en-US on failure. It then resolves a CultureInfo, requires
        /// a matching Strings resources file, and loads it. The finally block always applies the
        /// culture and persists it, even after an early return false.
        /// </summary>
        private async Task<bool> LocalizeAsync(string newSystemLocale)
        {
            CultureInfo newCultureInfo = null;
            bool stringsSuccess = false;
            bool noUpdateRequired = false;
            var appDAO = Repository.Get<IAppDAO>();
            var appData = appDAO.AppData;

            bool cultureNotFoundExceptionOccurred = false;

            try
            {
                var remoteConfigData = Repository.Get<IRemoteConfigDAO>().RemoteConfigData;
                var phoneDAO = Repository.Get<IPhoneDAO>();
                // Default content locale when remote config has no ContentUrls.
                string localeToUse = remoteConfigData.ContentUrls?.Locale ?? "en-US";

                Log.Debug(LogEnum.LocalizeStatus, null, newSystemLocale, appData.LastSuccessfulSystemLocale ?? "", remoteConfigData.ContentUrls?.Locale ?? "", phoneDAO.CurrentPhoneData.Locale, phoneDAO.PreviousPhoneData.Locale);

                // Example: last successful locale A and a new system locale B differ, so strings
                // are downloaded. When both are A and no update is flagged, nothing is downloaded,
                // localeToUse stays the remote-config locale, and the method reports success.
                if (newSystemLocale != appData.LastSuccessfulSystemLocale || appData.IsLocaleUpdateReceived)
                {
                    Log.Info(LogEnum.LocaleChanged, GetType().Name, appData.LastSuccessfulSystemLocale, newSystemLocale, appData.IsLocaleUpdateReceived);

                    var url = remoteConfigData.ContentUrls?.Strings;
                    if (!string.IsNullOrEmpty(url))
                    {
                        try
                        {
                            // A thrown download error is logged and treated the same as an
                            // unsuccessful download.
                            stringsSuccess = await ServiceUtil.Get<ICloud>().DownloadStrings(url);
                        }
                        catch (Exception e)
                        {
                            Log.Error(LogEnum.TaskException, e, GetType().Name);
                        }
                    }
                    
                    if (stringsSuccess)
                    {
                        // Clearing the flag makes the next call with the same system locale take
                        // the no-update path.
                        appData.IsLocaleUpdateReceived = false;

                        Log.Info(LogEnum.StringsDownloaded, GetType().Name, newSystemLocale, remoteConfigData.ContentUrls.Locale);

                        // The system-to-content locale mapping is remembered, so a later failed
                        // download for this system locale can reuse it.
                        appData.PreviousLocalesMapped[newSystemLocale] = remoteConfigData.ContentUrls.Locale;
                        appData.LastSuccessfulSystemLocale = newSystemLocale;

                        if (ShowTerms)
                        {
                            ServiceUtil.Get<IEvent>().Publish<UpdateTermsEvent>();
                        }
                    }
                    else
                    {
                        Log.Info(LogEnum.StringsNotDownloaded, GetType().Name);

                        string mappedLocale;
                        // The fallback order is the mapping for the new system locale, then the
                        // mapping for the last successful system locale, then en-US.
                        if (appData.PreviousLocalesMapped.TryGetValue(newSystemLocale, out mappedLocale))
                        {
                            Log.Info(LogEnum.PreviousLocaleMapped, GetType().Name, mappedLocale);
                            localeToUse = mappedLocale;
                        }
                        else if (appData.LastSuccessfulSystemLocale != null && appData.PreviousLocalesMapped.TryGetValue(appData.LastSuccessfulSystemLocale, out mappedLocale))
                        {
                            Log.Info(LogEnum.LastSuccessfulLocaleMapped, GetType().Name, mappedLocale);
                            localeToUse = mappedLocale;
                        }
                        else
                        {
                            Log.Info(LogEnum.DefaultLocaleUsed, GetType().Name);
                            localeToUse = "en-US";
                        }
                    }
                }
                else
                {
                    noUpdateRequired = true;
                }

                // resolve culture info for selected locale
                try
                {
                    // An unknown culture name throws CultureNotFoundException, which is handled
                    // below.
                    newCultureInfo = new CultureInfo(localeToUse ?? "");
                }
                catch (CultureNotFoundException)
                {
                    Log.Error(LogEnum.CultureNotFound, null, GetType().Name, localeToUse ?? "null");
                    // Falls back to en-US and sets a flag so that a missing en-US strings file
                    // triggers a download instead of an early return.
                    newCultureInfo = new CultureInfo("en-US");
                    cultureNotFoundExceptionOccurred = true;
                }

                Log.Debug(LogEnum.CultureInfo, GetType().Name, newCultureInfo.Name);

                // resolve path to localization resources
                var resDir = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, "Resources");


                // check if there are any strings files available for the culture info
                var files = Directory.GetFiles(resDir, "*.*", SearchOption.AllDirectories);
                // Example: culture en-US gives Strings.en-US.resources.
                var filename = $"Strings.{newCultureInfo.Name}.resources";


                // if strings file not found, try downloading updated strings using previous locale to get new strings file
                if (!files.Contains(Path.Combine(resDir, filename)))
                {
                    Log.Info(LogEnum.StringsFileNotFound, null, filename);

                    // A download is retried only when the culture name was invalid. A valid
                    // culture with no file keeps the previous strings.
                    if (cultureNotFoundExceptionOccurred)
                    {
                        try
                        {
                            // String.Replace swaps every occurrence of the content locale in the
                            // URL for the fallback culture name. For example, a URL segment fr-FR
                            // becomes en-US.
                            var url = remoteConfigData.ContentUrls?.Strings.Replace(remoteConfigData.ContentUrls.Locale, newCultureInfo.Name);
                            stringsSuccess = await ServiceUtil.Get<ICloud>().DownloadStrings(url);
                            if (!stringsSuccess)
                            {
                                Log.Info(LogEnum.TaskException, GetType().Name);
                                // Returning here still runs the finally block, so the resolved
                                // culture is applied even though no strings were loaded.
                                return false;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(LogEnum.TaskException, e, GetType().Name);
                            return false;
                        }
                    }
                    else
                    {
                        // continue using previous strings
                        return false;
                    }
                }

                // if changing locales, update current culture
                StringExtensions.LocalizedStrings = new LocalizedResources("Strings", Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, "Resources"), newCultureInfo);

                // Stored in Xamarin.Essentials preferences under the cultureInfo key.
                Preferences.Set("cultureInfo", newCultureInfo.ToString());
            }
            catch (Exception e)
            {
                // Any other failure is logged. The finally block still applies a culture, and the
                // return value comes from the flags set so far.
                Log.Error(LogEnum.LocalizeException, e, GetType().Name);
            }
            finally
            {
                // do NOT access location, global, UI, or culture label resources before resetting culture
                // as they may not be available in the new culture
                Strings.Culture = ServiceUtil.Get<ILocalize>().GetCurrentCultureInfo();

                // Null only when an exception occurred before a culture was resolved, in which
                // case en-US is applied.
                if (newCultureInfo == null)
                {
                    newCultureInfo = new CultureInfo("en-US");
                }
                // Sets the current thread and the defaults for new threads, so background tasks
                // format with the same culture.
                CultureInfo.CurrentUICulture = newCultureInfo;
                CultureInfo.CurrentCulture = newCultureInfo;
                CultureInfo.DefaultThreadCurrentCulture = newCultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = newCultureInfo;

                Log.Debug(LogEnum.LocaleApplied, null, appData.LastAppliedLocale, newCultureInfo.Name);
                
                // Example: last applied en-US, resolved en-US and no download means no event.
                // Either a successful download or a different culture name publishes
                // LanguageChangedEvent.
                if (stringsSuccess || !newCultureInfo.Name.Equals(appData.LastAppliedLocale, StringComparison.InvariantCulture))
                {
                    Log.Info(LogEnum.LanguageChanged);

                    ServiceUtil.Get<IEvent>().Publish<LanguageChangedEvent>();
                }

                appData.LastAppliedLocale = newCultureInfo.Name;
                // Saves LastAppliedLocale together with any locale mapping and flag changes made
                // above.
                appDAO.SaveAsync();
            }

            // strings were successfully downloaded OR there was no need to update the app strings
            return stringsSuccess || noUpdateRequired;
        }

        /// <summary>
        /// Pages stack in order, so the last one appended is on top. Example: setup done, terms
        /// pending and compatibility warning give
        /// "/CytebexNavigationPage/HomePage/TermsPage/CompatibilityPage".
        /// </summary>
        public void ShowInitialScreen()
        {
            IAppDAO appDAO = Repository.Get<IAppDAO>();

            // Setup completion decides whether the stack starts at HomePage or GettingStartedPage.
            string navigationPath = "/CytebexNavigationPage/" + (appDAO.AppData.SetupComplete ? "HomePage" : "GettingStartedPage");

            if (ShowTerms)
            {
                navigationPath += "/TermsPage";
            }

            if (ShowCompatibility)
            {
                navigationPath += "/CompatibilityPage";
            }

            // Helper from the statically imported NavigationHelper, called with the absolute path
            // built above.
            TestableNavigateAsync(NavigationService, navigationPath);
        }

        /// <summary>
        /// Runs the whole cleanup on a background task under bondLostLock. It clears the pairing
        /// flags, reports the bonding status to the cloud, disconnects the device, deletes PIM,
        /// history, profile, script and session-record data, and clears the certificates. It then
        /// resets the user record and shows the unpaired notification or dialog. The result code is
        /// stored first and cleared last.
        /// </summary>
        public void BondLost(ResultCode resultCode)
        {
            TaskUtil.FireAndForget(() =>
            {
                lock (bondLostLock)
                {
                    IAppDAO appDAO = Repository.Get<IAppDAO>();

                    // Nothing to do when not paired and no bond loss is pending
                    if (!appDAO.AppData.IsPaired && appDAO.AppData.BondLostResultCode == null)
                    {
                        // A non-null BondLostResultCode left by an earlier run that didn't reach
                        // the end lets the cleanup run again even when already unpaired.
                        return;
                    }

                    Log.Info(LogEnum.BondLost);

                    // Saved before any cleanup, so the pending bond loss is on record while the
                    // steps below run.
                    appDAO.AppData.BondLostResultCode = resultCode;
                    appDAO.AppData.IsPaired = false;
                    appDAO.AppData.PatientNotifierTriggered = false;
                    appDAO.Save();

                    var deviceController = ServiceUtil.Get<IDevice>();

                    // The status message is built from the current app, DIM and model versions,
                    // with no signed public key.
                    var imdBondingStatus = new ImdBondingStatus()
                    {
                        AppVersion = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppVer,
                        DimVersion = deviceController.DimVersion ?? "n/a",
                        AbbreviatedModelNumber = deviceController.ModelNumber,
                        SignedIMDPublicKey = null,
                        ResultCode = resultCode
                    };

                    // Nested fire-and-forget, so sending the status message never delays the
                    // cleanup. Whether it was sent or queued is logged.
                    TaskUtil.FireAndForget(() =>
                    {
                        var wasOrWillBeSent = ((ICloudIoTHub)ServiceUtil.Get<ICloud>()).EnqueueAndSend(imdBondingStatus);
                        Log.Verify(LogEnum.BondLostMsg, null, wasOrWillBeSent);
                    });

                    // Read before Disconnect. When a profile was executing, the cleanup pauses 2
                    // seconds after disconnecting before continuing.
                    bool deviceControllerIsBusy = ServiceUtil.Get<IPIM>().ExecutionInProgress;
                    deviceController.Disconnect(DisconnectReason.BondLost);
                    if (deviceControllerIsBusy)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                    }

                    // Notify DeviceController BondLost
                    deviceController.BondLost();

                    // Cancel device
                    ServiceUtil.Get<CytebexServicesLocalNotification.ILocalNotification>().Cancel(NotificationFactory.DeviceConnectionProblem);
                    ServiceUtil.Get<CytebexServicesLocalNotification.ILocalNotification>().Cancel(NotificationFactory.NetworkProblem);

                    // These async clears are waited on synchronously, so PIM data and events are
                    // gone before profiles and scripts are removed.
                    Repository.Get<IPimDAO>().Clear().GetAwaiter().GetResult();
                    Repository.Get<IPIMEventDAO>().DeleteAll().GetAwaiter().GetResult();
                    Repository.Get<IHistoryDAO>().DeleteAll();

                    // Remove test results from shared preferences
                    var profileDAO = Repository.Get<IProfileDAO>();
                    profileDAO.RemoveAllProfiles();
                    profileDAO.Save();

                    Log.Verify(LogEnum.BondLostFA, null);

                    // Remove receipt history from shared preferences
                    var scriptDAO = Repository.Get<IScriptDAO>();
                    scriptDAO.RemoveAllScripts();
                    scriptDAO.Save();

                    // Delete buffered session records
                    var ICloudService = ServiceUtil.Get<ICloud>();
                    // Pending session-record uploads are retried first, then every buffered record
                    // is deleted.
                    ICloudService.RetryPendingSessionRecordUploads();
                    ICloudService.DeleteAllSessionRecords();

                    // Delete IMD Certificate
                    // Remove signed IMD Public Key, and other IMD specific public certificates
                    var securityDAO = Repository.Get<ISecurityDAO>();
                    // Clears the stored certificates and persists the change through the
                    // persistent DAO interface.
                    securityDAO.SecurityData.ClearCertificates();
                    ((IPersistantDAO)securityDAO).Save();

                    // Reset UserRecordId and Reset Bond Lost result code
                    appDAO.AppData.UserRecordId = 0;
                    // Cleared last, which marks the cleanup complete. Later calls while unpaired
                    // return at the early check.
                    appDAO.AppData.BondLostResultCode = null;
                    appDAO.Save();

                    Log.Verify(LogEnum.BondLostComplete);

                    // The system notification is shown only in the background, but the unpaired
                    // dialog event is always published.
                    if (ServiceUtil.Get<IConfiguration>().IsInBackground)
                    {
                        NotificationFactory.ShowNotification(NotificationFactory.BondLostNotification);
                    }

                    ServiceUtil.Get<IEvent>().Publish<ShowHeartDeviceUnpairedDialogEvent>();

                    // Logs are uploaded unless remote platform config explicitly sets
                    // LogUploadBondLost to false. A missing AzureConfig counts as true.
                    if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.LogUploadBondLost ?? true)
                    {
                        Repository.Get<ICloud>().UploadAndPurgeLogs();
                    }
                }
            });
        }

        /// <summary>
        /// Acts only on LocationAlways after setup. A device already in service is disconnected
        /// normally instead of starting a new Bluetooth session.
        /// </summary>
        public void OnPermissionGranted(AppPermission permission)
        {
            if (permission == AppPermission.LocationAlways && Repository.Get<IAppDAO>().AppData.SetupComplete)
            {
                var deviceController = ServiceUtil.Get<IDevice>();
                if (deviceController.InService)
                {
                    Log.Info(LogEnum.LocationServicesOn);
                    
                    deviceController.Disconnect(DisconnectReason.Normal);
                    return;
                }

                StartContinuousMonitoring();
            }
        }

        /// <summary>
        /// Compares the stored previous app version with the running one using System.Version.
        /// Example: previous 2.3.0 and current 2.4.1 give a positive CompareTo, which counts as an
        /// upgrade. On an upgrade, every persistent DAO is prepared and the file storage is
        /// migrated. The status stays AppSwUpgradeNA for a new install, a downgrade or the same
        /// version.
        /// </summary>
        private void CheckForUpgrade()
        {
            ResultCode uStatus = ResultCode.AppSwUpgradeNA;
            string oldVersion = Repository.Get<IPhoneDAO>().PreviousPhoneData.AppVer;
            var phoneDAO = Repository.Get<IPhoneDAO>();

            // No previous version means no earlier app data, which is logged as a new install.
            if (oldVersion != null)
            {
                // Version parses dotted numeric strings, and a malformed string throws here,
                // before the try below.
                var oldVersionObj = new Version(oldVersion);
                var newVersionObj = new Version(ServiceUtil.Get<IConfiguration>().ApplicationVersionString);

                var versionComparison = newVersionObj.CompareTo(oldVersionObj);

                if (versionComparison > 0)
                {
                    Log.Info(LogEnum.AppUpgrade);

                    try
                    {
                        // Every persistent DAO is prepared before the file migration runs.
                        foreach(var dao in Repository.GetInstances<IPersistantDAO>())
                        {
                            dao.PrepareForUpgrade();
                        }

                        if (FileStorage.SharedInstance.MigrateOnUpgrade())
                        {
                            // The upgrade time is recorded only when the migration reports
                            // success.
                            phoneDAO.CurrentPhoneData.LastSuccessfulAppUpgrade = (DateTimeOffset?)DateTime.UtcNow;
                            phoneDAO.SaveAsync();

                            uStatus = ResultCode.AppSwUpgradeSuccess;
                            Log.Info(LogEnum.AppUpgradeSuccess);
                        }
                        else
                        {
                            Log.Info(LogEnum.AppUpgradeFailure);
                            uStatus = ResultCode.AppSwUpgradeFailure;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Info(LogEnum.AppUpgradeException, null, e.ToString());
                        uStatus = ResultCode.AppSwUpgradeFailure;
                    }
                }
                else if (versionComparison < 0)
                {
                    Log.Info(LogEnum.AppDowngrade);
                }
                else
                {
                    Log.Info(LogEnum.NoAppUpgrade);
                }
            }
            else
            {
                Log.Info(LogEnum.NewAppInstall);
            }

            // Set on every path, but saved only by whichever later save persists the phone data.
            phoneDAO.CurrentPhoneData.AppSwUpgradeStatus = uStatus;

            Log.Info(LogEnum.MigrationLog, null, FileStorage.SharedInstance.MigrationLog);
        }

        /// <summary>
        /// Reschedules the compatibility redisplay, device connection problem and network problem
        /// notifications when they aren't already scheduled. When force is true, all three are
        /// rescheduled. The compatibility one needs a stored redisplay date in either case.
        /// </summary>
        private void CheckLocalNotificationRescheduling(bool force = false)
        {
            var compatibilityRedisplayDate = Repository.Get<IAppDAO>().AppData.CompatibilityRedisplayDate;
            if (compatibilityRedisplayDate != null && (!NotificationFactory.IsNotificationScheduled(NotificationFactory.CompatibilityWarningRedisplay) || force))
            {
                NotificationFactory.ShowNotification(NotificationFactory.CompatibilityWarningRedisplay, compatibilityRedisplayDate?.DateTime, true);
            }
            if (!NotificationFactory.IsNotificationScheduled(NotificationFactory.DeviceConnectionProblem) || force)
            {
                ServiceUtil.Get<IPIM>().ScheduleDeviceConnectionProblemNotification();
            }
            if (!NotificationFactory.IsNotificationScheduled(NotificationFactory.NetworkProblem) || force)
            {
                NetworkStatusMonitor networkStatusMonitor = new NetworkStatusMonitor();
                // A new monitor instance is created just to schedule its notification.
                networkStatusMonitor.ScheduleNotification();
            }
        }

        /// <summary>
        /// Bluetooth off shows a notification and, after setup, disconnects the device. Bluetooth
        /// on cancels that notification and, after setup, restarts monitoring.
        /// </summary>
        public void OnBluetoothStateChanged(bool isEnabled)
        {
            if (!isEnabled)
            {
                NotificationFactory.ShowNotification(NotificationFactory.BluetoothOff);

                if (Repository.Get<IAppDAO>().AppData.SetupComplete)
                {
                    ServiceUtil.Get<IDevice>().Disconnect(DisconnectReason.BlePoweredOff);
                }

                return;
            }

            NotificationFactory.CancelNotification(NotificationFactory.BluetoothOff);

            if (Repository.Get<IAppDAO>().AppData.SetupComplete)
            {
                StartContinuousMonitoring();
            }
        }

        /// <summary>
        /// Logs the advertisement and checks thread-pool headroom and the push token. After setup,
        /// it gates profile execution on the service-app detection window and on the background or
        /// patient-notifier state. It then raises the restricted-data notification and retries
        /// pending uploads. Before setup, it only logs.
        /// </summary>
        public void OnDeviceDiscovered(DevicedDiscoveredArgs devicedDiscoveredArgs)
        {
            Log.Verify(LogEnum.DeviceDiscovered, null, devicedDiscoveredArgs.AdvertisedDeviceData.ToString(), devicedDiscoveredArgs.LastDiscovered);

            CheckAvailableThreadCount();

            CheckAndRegisterPushNotificationToken();

            if (Repository.Get<IAppDAO>().AppData.SetupComplete)
            {
                // On iOS, the IoT Hub reconnect runs as a synchronous background-safe task.
                if (ServiceUtil.Get<IConfiguration>().IsiOS)
                {
                    //Cannot use SendMessageAsync for Connected Background Service. Has to be Synchronous call.
                    ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(ReconnectToIoTHubAfterElapsedtime);
                }

                // Check for notification fresh status
                IConfiguration configurationService = ServiceUtil.Get<IConfiguration>();
                bool appInBackground = configurationService.IsInBackground;

                CheckTimezoneAndRescheduleIfNecessary();

                // Non-null only when the advertisement flags a patient-notifier press and the
                // service-app status wasn't already identified on both sides.
                DeviceProfile dualPatientNotifierProfile = HandleDualPatientNotifier(devicedDiscoveredArgs.AdvertisedDeviceData, appInBackground);

                // Example with ServiceAppConfirmationTime 30: the first service-app advertisement
                // at t=1000 stores 1000 and skips profiles. One at t=1010 gives 10<30 and is also
                // skipped. One at t=1040 gives 40, falls through, clears the timestamp and
                // evaluates profiles. A non-service-app advertisement also clears it.
                if (devicedDiscoveredArgs.AdvertisedDeviceData.ServiceApp && !serviceAppDetectionTimestamp.HasValue)
                {
                    Log.Verify(LogEnum.ServiceAppFirstDetected);
                    serviceAppDetectionTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                }
                else if (devicedDiscoveredArgs.AdvertisedDeviceData.ServiceApp && 
                         serviceAppDetectionTimestamp.HasValue &&
                         (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - serviceAppDetectionTimestamp) < Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams.ServiceAppConfirmationTime)
                {
                    Log.Verify(LogEnum.ServiceAppRecentlyDetected);
                }
                else
                {
                    if (serviceAppDetectionTimestamp.HasValue)
                    {
                        serviceAppDetectionTimestamp = null;
                    }
                    
                    // In the foreground, profiles run only for a patient-notifier press. Other
                    // advertisements are just logged.
                    if (appInBackground || dualPatientNotifierProfile != null)
                    {
                        TaskUtil.FireAndForget(() =>
                        {
                            IPIM pimService = ServiceUtil.Get<IPIM>();

                            // Check for notification patient profile
                            DeviceProfile dueProfile = pimService.RetrieveDueProfile(dualPatientNotifierProfile);
                            if (dueProfile != null)
                            {
                                Log.Info(LogEnum.DevicedAdvertisementReceivedInBackground, null, dueProfile.Name);

                                bool isBackgroundDeviceProfileLaunch = pimService.ExecuteDeviceProfile(dueProfile, devicedDiscoveredArgs.AdvertisedDeviceData, false);

                                if (isBackgroundDeviceProfileLaunch)
                                {
                                    // WorkflowExecutionInProgressEvent is published only for a
                                    // patient-notifier launch whose execution is still running.
                                    if (dualPatientNotifierProfile != null && pimService.ExecutionInProgress)
                                    {
                                        ServiceUtil.Get<IEvent>().Publish<WorkflowExecutionInProgressEvent>();
                                    }
                                }
                            }
                            else
                            {
                                Log.Debug(LogEnum.NoProfilesDueInBackground);
                            } 
                        });
                    }
                    else
                    {
                        Log.Debug(LogEnum.AdvertisementReceivedInForeground);
                    }
                }

                if (appInBackground && configurationService.IsRestrictBackgroundDataEnabled)
                {
                    NotificationFactory.ShowNotification(NotificationFactory.RestrictedBackgroundStatus);
                }

                ICloud cloudService = ServiceUtil.Get<ICloud>();
                // Uploads are retried only when the cloud service reports pending IoT Hub messages
                // or session records.
                if (cloudService.PendingMessageCount > 0 || cloudService.PendingSessionRecordCount > 0)
                {
                    ServiceUtil.Get<IBackground>().PerformBackgroundSafeTask(() =>
                    {
                        //Update Session Record
                        ServiceUtil.Get<ICloud>().RetryPendingSessionRecordUploads();

                        //Update IoT Hub Message
                        ServiceUtil.Get<ICloud>().SendAndPurgeIoTHubMessages(true);
                    });
                }
            }
            else
            {
                Log.Debug(LogEnum.DeviceDiscoveredWhenNotSetupComplete);
            }
        }

        /// <summary>
        /// Reconnects only when a successful connection was recorded more than 60 minutes ago.
        /// Example: 61 minutes gives 3,660,000 ms, which exceeds 3,600,000. A null timestamp skips
        /// the reconnect, and the connect result is handed back to the cloud service to update the
        /// timestamp.
        /// </summary>
        private void ReconnectToIoTHubAfterElapsedtime()
        {
            IAppDAO appDAO = Repository.Get<IAppDAO>();
            int iotHubReconnectionElapsedTimeInMins = 60;

            if ((appDAO.AppData.LastIoTHubConnectionSuccessfulTimestamp != null)
                && ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - appDAO.AppData.LastIoTHubConnectionSuccessfulTimestamp) >
                 TimeSpan.FromMinutes(iotHubReconnectionElapsedTimeInMins).TotalMilliseconds))
            {
                Log.Info(LogEnum.ReconnectToIoTHubAfterElapsedtime, null, appDAO.AppData.LastIoTHubConnectionSuccessfulTimestamp);
                //Connects to IoT Hub and Updates the Last IoT Connection timestamp
                var connectStatus = ServiceUtil.Get<IAzure>().IoTHub.Connect(Repository.Get<IAzureDAO>().AzureData.IoTHubConnectionString, true).GetAwaiter().GetResult();
                ServiceUtil.Get<ICloud>().UpdateLastIoTHubConnectionSuccessfulTimestamp(connectStatus);
            }

        }

        /// <summary>
        /// Any status other than None cancels the notification and retries pending
        /// uploads.
        /// </summary>
        public void OnConnectivityStatusChanged(object sender, ConnectivityStatusChangedEventArgs args)
        {
            Log.Info(LogEnum.InternetConnectivityChanged, null, args.ConnectivityStatus);

            if (args.ConnectivityStatus == ConnectivityStatus.None)
            {
                // No connectivity only raises the notification. Nothing is retried.
                NotificationFactory.ShowNotification(NotificationFactory.NoInternetConnection);

                return;
            }

            NotificationFactory.CancelNotification(NotificationFactory.NoInternetConnection);

            // Uploads are retried in the background, so the connectivity event returns at once.
            TaskUtil.FireAndForget(() =>
            {
                Log.Info(LogEnum.InternetConnectivityFound);

                ICloud cloudService = ServiceUtil.Get<ICloud>();

                cloudService.RetryPendingSessionRecordUploads();
                cloudService.SendAndPurgeIoTHubMessages(true);
            });
        }

        /// <summary>
        /// Only ConnectedReachable triggers recovery. CheckPhoneProfile detaches this handler
        /// and reattaches it if the retry fails again.
        /// </summary>
        public void InternetOffRecovery(object sender, ConnectivityStatusChangedEventArgs args)
        {
            if (args.ConnectivityStatus == ConnectivityStatus.ConnectedReachable)
            {
                CheckPhoneProfile();

                // The compatibility state may have changed with the refreshed remote config, so it
                // is republished when a prompt is due.
                if (ShowCompatibility)
                {
                    ServiceUtil.Get<IEvent>().Publish<UpdateCompatibilityEvent, string>(Repository.Get<IRemoteConfigDAO>().RemoteConfigData.Compatibility?.State);
                }
            }
        }

        /// <summary>
        /// Finds the first history entry whose timestamp equals the uploaded record's, marks it
        /// successful, saves it and publishes an update. When nothing matches, nothing happens.
        /// </summary>
        public void UpdateHistoryEntry(object sender, SessionRecordUploadedEventArgs args)
        {
            IHistoryDAO historyDAO = Repository.Get<IHistoryDAO>();
            IHistoryEntry historyEntry = historyDAO.GetAll().Where(entry => entry.Timestamp.Equals(args.Timestamp)).FirstOrDefault();
            if (historyEntry != null)
            {
                Log.Info(LogEnum.UpdateHistory, null, args.RecordId);
                historyEntry.Status = HistoryStatus.Successful;
                historyDAO.Save();
                ServiceUtil.Get<IEvent>().Publish<HistoryUploadStatusUpdatedEvent>();
            }
        }

        /// <summary>
        /// The device controller gets no state machine and loopback off. Verbose logging follows
        /// the system profile's DebugProxyLogging.Verbose, or true when there is no profile. The
        /// web client is set up first with the pinned URLs, then the device, PIM and cloud
        /// services.
        /// </summary>
        private void InitializeServices()
        {
            ICommunicationStateMachine communicationStateMachine = null;

            bool loopBackMode = false;
            var profile = ServiceUtil.Get<IPIM>().SystemProfile;
            bool logControlPackets = false;
            // The non-short-circuit OR with false leaves the profile value unchanged. Example: no
            // profile gives true | false, which is true.
            bool verbose = (profile?.DebugProxyLogging.Verbose ?? true) | logControlPackets;
            
            ServiceUtil.Get<IWeb>().Initialize(ServiceUtil.Get<IConfigurationManager>().GetConfigurations().PinnedUrls, getPinnedUrlswithRenewalKeys());

            ServiceUtil.Get<IDevice>().Initialize(communicationStateMachine, loopBackMode, verbose);

            ServiceUtil.Get<IPIM>().Initialize();

            ServiceUtil.Get<ICloud>().Initialize();
        }

        /// <summary>
        /// Holds one entry, mapping the Azure registration URL to the certificate hash from remote
        /// config. A null URL would make Add throw.
        /// </summary>
        private Dictionary<String, String> getPinnedUrlswithRenewalKeys()
        {
            var pinnedUrlswithRenewalKeys = new Dictionary<String, String>();

            pinnedUrlswithRenewalKeys.Add(ServiceUtil.Get<IConfigurationManager>().GetConfigurations().AzureRegistrationUrl, Repository.Get<IRemoteConfigDAO>().RemoteConfigData.RegisterFunctionCertificatePublicHash);

            return pinnedUrlswithRenewalKeys;
        }

        /// <summary>
        /// Starts the Bluetooth session with the saved auth certificate, which may be null if none
        /// is saved, and the BLE parameters from remote config.
        /// </summary>
        private void StartContinuousMonitoring()
        {
            BleConfigParams bleConfigParams = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BleConfigParams;
            string encryptionPublicKey = ServiceUtil.Get<ISecurity>().RetrieveCertificate("AliasMerlinDotNetAuthPublicKey");
            ServiceUtil.Get<IDevice>().StartBluetoothSession(encryptionPublicKey, bleConfigParams);
        }

        /// <summary>
        /// Raises the restricted-background, location-off and nearby-devices notifications. The
        /// nearby-devices one is raised only on Android 12 or later when Bluetooth permission is
        /// missing and the notification isn't already active.
        /// </summary>
        private void CheckAndDisplayNotifications()
        {
            IConfiguration configurationService = ServiceUtil.Get<IConfiguration>();

            if (configurationService.IsRestrictBackgroundDataEnabled)
            {
                NotificationFactory.ShowNotification(NotificationFactory.RestrictedBackgroundStatus);
            }

            if (!configurationService.IsLocationServicesEnabled)
            {
                NotificationFactory.ShowNotification(NotificationFactory.LocationServicesOff);
            }
            if (ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && !configurationService.IsBluetoothPermissionGranted && !NotificationFactory.IsNotificationActive(NotificationFactory.NearbyDevicesPermissionNotGranted))
            {
                NotificationFactory.ShowNotification(NotificationFactory.NearbyDevicesPermissionNotGranted);
            }
        }

        /// <summary>
        /// True unless terms were accepted for the content locale. Example: TncAccepted {en-US:
        /// true} with locale en-US gives false, while a missing fr-FR entry gives true. Without a
        /// remote-config locale, the current culture is used.
        /// </summary>
        private bool ShowTerms
        {
            get
            {
                var locale = Repository.Get<IRemoteConfigDAO>().RemoteConfigData?.ContentUrls?.Locale ?? CultureInfo.CurrentCulture.ToString();

                bool isAccepted;
                return (!Repository.Get<IAppDAO>().AppData.TncAccepted.TryGetValue(locale, out isAccepted) || !isAccepted);
            }
        }

        /// <summary>
        /// Block always shows the prompt. Warn shows it when no redisplay date is stored or that
        /// date has passed. Example: warn with a redisplay date one hour ahead gives false. Any
        /// other or null state gives false.
        /// </summary>
        private bool ShowCompatibility
        {
            get
            {
                CompatibilityUtil compatibility = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.Compatibility;
                Log.Debug(LogEnum.ShowCompatibility, null, compatibility?.State);

                var redisplayDate = Repository.Get<IAppDAO>().AppData.CompatibilityRedisplayDate;
                return compatibility?.State.Equals("block", StringComparison.InvariantCultureIgnoreCase) == true ||
                        (compatibility?.State.Equals("warn", StringComparison.InvariantCultureIgnoreCase) == true &&
                            ((redisplayDate != null) ? redisplayDate?.ToUnixTimeSeconds() < DateTimeOffset.UtcNow.ToUnixTimeSeconds() : true));
            }
        }

        /// <summary>
        /// Forces all three local notifications to be rescheduled after the language changes.
        /// </summary>
        private void OnLanguageChanged()
        {
            CheckLocalNotificationRescheduling(true);
        }

        /// <summary>
        /// Returns the DualPatientNotifier profile for a patient-notifier press unless both the
        /// advertisement and the device controller already report service-app status. Otherwise it
        /// returns null.
        /// </summary>
        private DeviceProfile HandleDualPatientNotifier(AdvertisedDeviceData advertisedDeviceData, bool isInBackground)
        {
            // Start Workflow of Verification Profile if Start Button of a Heart Device was Pressed in Background
            if (advertisedDeviceData.PatientNotifierTriggered && !ServiceAppStatusPreviouslyIdentified(advertisedDeviceData))
            {
                Log.Info(LogEnum.PatientNotifierTriggered);

                // Retrieve Verification Profile
                var verificationProfile = ServiceUtil.Get<IPIM>().GetProfile<DeviceProfile>(ProfileType.DualPatientNotifier);

                return verificationProfile;
            }

            return null;
        }

        private bool ServiceAppStatusPreviouslyIdentified(AdvertisedDeviceData advertisedDeviceData)
        {
            // Both sides must report ServiceApp for the status to count as already identified.
            return advertisedDeviceData.ServiceApp && ServiceUtil.Get<IDevice>().ServiceApp;
        }
        
        /// <summary>
        /// Registration is attempted only while the cloud service reports no registered token.
        /// </summary>
        private void CheckAndRegisterPushNotificationToken()
        {
            if (!ServiceUtil.Get<ICloud>().IsPushNotificationTokenRegistered)
            {
                Log.Debug(LogEnum.PushNotificationTokenRegisterWhenFailedOrNull);
                ServiceUtil.Get<ICloud>().RegisterPushNotificationToken();
            }
        }

        /// <summary>
        /// Asks PIM to reschedule device events if the time zone changed, and logs whether that
        /// succeeded.
        /// </summary>
        private void CheckTimezoneAndRescheduleIfNecessary()
        {
            bool rescheduleSuccess = ServiceUtil.Get<IPIM>().RescheduleDeviceEventsForTimeZoneChange();
            Log.Debug(LogEnum.TimeZoneCheckAndScheduleFromOnDeviceDiscovered, null, rescheduleSuccess);
        }

        /// <summary>
        /// Queued whenever called. Unlike the two methods below, it doesn't check setup completion.
        /// </summary>
        private void EvaluateIoTHubMessageUploadsAndExecute()
        {
            Log.Verify(LogEnum.EvaluateIoTHubMessageUploadsAndExecute);

            TaskUtil.FireAndForget(() => ServiceUtil.Get<ICloud>().SendAndPurgeIoTHubMessages(true));
        }

        /// <summary>
        /// Retries pending session-record uploads in the background, but only after setup is
        /// complete.
        /// </summary>
        private void EvaluatePendingUploadsAndExecute()
        {
            IAppDAO appDAO = Repository.Get<IAppDAO>();
            if (appDAO.AppData.SetupComplete)
            {
                Log.Verify(LogEnum.EvaluatePendingUploadsAndExecute);

                TaskUtil.FireAndForget(ServiceUtil.Get<ICloud>().RetryPendingSessionRecordUploads);
            }
        }

        /// <summary>
        /// Executes the due profile, if any. ExecutionInProgress is checked even when nothing was
        /// due, so a workflow already running is also announced.
        /// </summary>
        private void EvaluateDueProfilesAndExecute()
        {
            IAppDAO appDAO = Repository.Get<IAppDAO>();
            if (appDAO.AppData.SetupComplete)
            {
                IPIM pimService = ServiceUtil.Get<IPIM>();

                // Retrieve the due profile
                DeviceProfile dueProfile = pimService.RetrieveDueProfile();

                if (dueProfile != null)
                {
                    // Execute profile boot up workflow
                    Log.Verify(LogEnum.DueTestOnAppForegrounded);
                    pimService.ExecuteDeviceProfile(dueProfile, null, true);
                }

                if (pimService.ExecutionInProgress)
                {
                    ServiceUtil.Get<IEvent>().Publish<WorkflowExecutionInProgressEvent>();
                }
            }
        }

        private void CheckAvailableThreadCount()
        {
            // Log the number of available system threads, if the number of available threads gets low the app becomes slow/unresponsive to user as well as the system
            // If the number of threads gets low, something elsewhere in the software needs to be fixed or optimized
            ThreadPool.GetAvailableThreads(out int availableThreadCount, out int _);

            // Log the number of available threads if fewer than 50 are remaining.
            if (availableThreadCount < 50)
            {
                Log.Info(LogEnum.AvailableSystemThreadsCount, null, availableThreadCount);
            }
        }

        /// <summary>
        /// Constructs a UmAlQuraCalendar once when the platform locale is exactly "ar_AE". The
        /// instance isn't used after that.
        /// </summary>
        private static void InitArabicCalendarCrashFix()
        {
            var cultureInfo = ServiceUtil.Get<ILocalize>().PlatformLocale;

            if ("ar_AE".Equals(cultureInfo))
            {
                var ummAlQuraHijriCalendar = new UmAlQuraCalendar();
            }
        }

        /// <summary>
        /// Constructs a ThaiBuddhistCalendar once when the platform locale is exactly "th_TH". The
        /// instance isn't used after that.
        /// </summary>
        private static void InitThaiCalendarCrashFix()
        {
            var cultureInfo = ServiceUtil.Get<ILocalize>().PlatformLocale;

            if ("th_TH".Equals(cultureInfo))
            {
                var thaiBuddhistCalendar = new ThaiBuddhistCalendar();
            }

        }
    }
}
