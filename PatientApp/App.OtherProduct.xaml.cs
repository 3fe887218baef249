using System.Threading.Tasks;
using Cytebex.Services.ExternalLogging;
using FFImageLoading.Svg.Forms;
using PatientApp.Config;
using PatientApp.Data.ApiManager;
using PatientApp.Data.CloudInterface;
using PatientApp.Data.Services.CustomerInfo;
using PatientApp.Data.Services.PatientRetrieval;
using PatientApp.Data.Services.PeekFirmwareVersion;
using PatientApp.Data.Services.PeekPatientInfo;
using PatientApp.Data.Services.UpgradeFirmware;
using PatientApp.Domain;
using PatientApp.Features.Configuration;
using PatientApp.Features.ConfigureSensorUpload;
using PatientApp.Features.ConfigureSensorUpload.ConfigurationResult;
using PatientApp.Features.ConfigureSensorUpload.Downloading;
using PatientApp.Features.Shared;
using PatientApp.Managers.AppStateManager;
using PatientApp.UI;
using PatientApp.UI.Controls;
using Prism.Navigation;
using Prism.Unity;
using Xamarin.Forms;
using System.Diagnostics;
using PatientApp.Managers.LoggingManagers;
using PatientApp.Managers;
using Prism.Services;
using PatientApp.Data.Services;
using System;
using PatientApp.Data.Services.UpdateMerlinNotificationService;
using PatientApp.Services.Messaging;
using Prism.Events;
using PatientApp.Features.Configuration.Syncing;

namespace PatientApp
{
    public partial class App : PrismApplication
    {
        public App()
            : this(null)
        {
        }

        public App(IPlatformInitializer initializer)
            : base(initializer)
        {
            this.InitializeComponent();
#if DEBUG
            Xamarin.Forms.Internals.Log.Listeners.Add(new DelegateLogListener(m => Debug.WriteLine(m)));
#endif
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            //SERVICES
#if DEBUG
            containerRegistry.RegisterInstance<IAPIManager>(new APIManager(PatientAppConfig.DevApiKey, PatientAppConfig.DevCloudUrl, PatientAppConfig.DevCloudRegion));
            containerRegistry.RegisterInstance<IAuth0ClientManager>(new Auth0ClientManager(PatientAppConfig.DevAuth0Domain, PatientAppConfig.DevAuth0ClientId, PatientAppConfig.DevAuth0LoginUrl, PatientAppConfig.DevAuth0LogoutUrl, PatientAppConfig.DevAuth0UseBrowser));
#else
            containerRegistry.RegisterInstance<IAPIManager>(new APIManager(PatientAppConfig.ApiKey, PatientAppConfig.CloudUrl, PatientAppConfig.CloudRegion));
            containerRegistry.RegisterInstance<IAuth0ClientManager>(new Auth0ClientManager(PatientAppConfig.Auth0Domain, PatientAppConfig.Auth0ClientId, PatientAppConfig.Auth0LoginUrl, PatientAppConfig.Auth0LogoutUrl, PatientAppConfig.Auth0UseBrowser));
#endif
            containerRegistry.RegisterSingleton<IExternalLoggingManager, ExternalLoggingManager>();

            containerRegistry.Register<IAppLogger, AppLoggerManager>();
            containerRegistry.Register<ICloudService, CloudService>();
            containerRegistry.Register<ICloudResponseParserService, CloudResponseParserService>();
            containerRegistry.Register<ISignatureService, SignatureService>();
            containerRegistry.Register<ITimeNetwork, TimeNetwork>();
            containerRegistry.Register<IUpdateMerlinNotificationService, UpdateMerlinNotificationService>();
            containerRegistry.Register<ISessionService, SessionService>();
            containerRegistry.Register<ISensorControlService, SensorControlService>();
            containerRegistry.Register<IPatientInfoSyncService, PatientInfoSyncService>();
            containerRegistry.Register<IUpdateAppService, UpdateAppService>();
            containerRegistry.Register<IPeekFirmwareVersionService, PeekFirmwareVersionService>();
            containerRegistry.Register<IUpgradeFirmwareService, UpgradeFirmwareService>();
            containerRegistry.Register<IPeekPatientInfoService, PeekPatientInfoService>();
            containerRegistry.Register<IUpdateTransmitterStateMessageSender, UpdateTransmitterStateMessageSender>();
            containerRegistry.Register<ICustomerInfoService, CustomerInfoService>();
            containerRegistry.Register<IBluetoothConnectionTimeoutDetector, BluetoothConnectionTimeoutDetector>();
            containerRegistry.RegisterSingleton<IPatientRetrievalService, PatientRetrievalService>();

            //DOMAIN
            containerRegistry.Register<INetworkConnection, NetworkConnection>();
            containerRegistry.Register<IPreferences, Preferences>();
            containerRegistry.Register<ISensorControl, SensorControl>();
            containerRegistry.Register<ICurrentSessionDetail, CurrentSessionDetail>();
            containerRegistry.RegisterSingleton<ITransmitterControl, TransmitterControl>();

            //MANAGERS
            containerRegistry.Register<IAccountManager, AccountManager>();
            containerRegistry.RegisterSingleton<IUserSettingsManager, UserSettingsManager>();
            containerRegistry.Register<ICacheManager, CacheManager>();
            containerRegistry.Register<ITokenManager, TokenManager>();
            containerRegistry.Register<IViewManager, ViewManager>();
            containerRegistry.Register<IPatientManager, PatientManager>();
            containerRegistry.RegisterSingleton<IBlePeripheralManager, BlePeripheralManager>();
            containerRegistry.RegisterSingleton<ISensorControlManager, SensorControlManager>();
            containerRegistry.Register<IMigrationManager, MigrationManager>();
            containerRegistry.Register<IForgetMyMerlinManager, ForgetMyMerlinManager>();
            containerRegistry.Register<ILogFilesManager, LogFilesManager>();
            containerRegistry.Register<IFileManager, FileManager>();
            containerRegistry.Register<IFirmwareVersionManager, FirmwareVersionManager>();
            containerRegistry.Register<IMerlinUpgradeFirmwareManager, MerlinUpgradeFirmwareManager>();
            containerRegistry.Register<IRemoteDataService, RemoteDataService>();
            containerRegistry.Register<ISensorStartManager, SensorStartManager>();
            containerRegistry.RegisterSingleton<IFileInteractionManager, FileInteractionManager>();
            containerRegistry.Register<IBluetoothPermissionsManager, BluetoothPermissionsManager>();
            containerRegistry.Register<IPatientInfoManager, PatientInfoManager>();

            containerRegistry.RegisterInstance<ILoggingManager>(new LoggingManager(PatientAppConfig.LogFilesBaseFolder, PatientAppConfig.OtherLogFilesFolder));
            

            // PASSED INTO VIEWS AND PAGES
            containerRegistry.RegisterForNavigation<UserView>();
            containerRegistry.RegisterForNavigation<HomeView>();
            containerRegistry.RegisterForNavigation<PatientDetailsView>();
            containerRegistry.RegisterForNavigation<ConfigurationSelectView>();
            containerRegistry.RegisterForNavigation<ConfigurationSyncView>();
            containerRegistry.RegisterForNavigation<ConfigurationResultView>();
            containerRegistry.RegisterForNavigation<TroubleshootingView>();
            containerRegistry.RegisterForNavigation<UprightView>();
            containerRegistry.RegisterForNavigation<InsertSensorView>();
            containerRegistry.RegisterForNavigation<OutsideTemperatureRangeView>();
            containerRegistry.RegisterForNavigation<OnboardingPageView>();
            containerRegistry.RegisterForNavigation<Splash>();
            containerRegistry.RegisterForNavigation<AccessMerlinView>();
            containerRegistry.RegisterForNavigation<RegisteringMerlinView>();
            containerRegistry.RegisterForNavigation<ConnectionResultView>();
            containerRegistry.RegisterForNavigation<ConfigurationUploadingView>();
            containerRegistry.RegisterForNavigation<SensorRecognizedView>();
            containerRegistry.RegisterForNavigation<ConfirmSkinView>();
            containerRegistry.RegisterForNavigation<StartSensorResultView>();
            containerRegistry.RegisterForNavigation<WaitingWarmupCompletionView>();
            containerRegistry.RegisterForNavigation<ErrorView>();
            containerRegistry.RegisterForNavigation<StartView>();
            containerRegistry.RegisterForNavigation<AppVersionView>();
            containerRegistry.RegisterForNavigation<ChangeCulture>();
            containerRegistry.RegisterForNavigation<WarmupStartedView>();
            containerRegistry.RegisterForNavigation<WarmupWelcomeView>();
            containerRegistry.RegisterForNavigation<AppUpdateView>();
        }

        protected override async Task InitializeAsync()
        {
            string cultureInfoStr = string.Empty;

            UserSettings userSettings = await this.Container.Resolve<IPreferences>().GetUserSettings();
            if (!string.IsNullOrEmpty(userSettings.CultureInfoStr))
            {
                cultureInfoStr = userSettings.CultureInfoStr;
            }
            else
            {
                cultureInfoStr = System.Globalization.CultureInfo.CurrentCulture.ToString();
            }

            CultureLocalization.UpdateCultureInfo(cultureInfoStr);
            await this.NavigationService.NavigateAsync($"/{nameof(Splash)}");
            
        }

        protected override void OnStart()
        {
            this.Container.Resolve<ICloudResponseParserService>().SubscribeCloudResponseParser();
        }

        protected override void OnSleep()
        {
            IExternalLoggingManager externalLoggingManager = this.Container.Resolve<IExternalLoggingManager>();
            externalLoggingManager?.UploadLogsAsync();
            IUpdateMerlinNotificationService updateMerlinNotificationService = Container.Resolve<IUpdateMerlinNotificationService>();
            updateMerlinNotificationService?.CancelNotificationAsync(0);
        }

        protected override async void OnResume()
        {
            IUpdateMerlinNotificationService updateMerlinNotificationService = Container.Resolve<IUpdateMerlinNotificationService>();

            IPreferences preferences = Container.Resolve<IPreferences>();
            UserSettings userSettings = await preferences.GetUserSettings();
            if (Int32.TryParse(userSettings.AccountId, out int accountId))
            {
                await updateMerlinNotificationService.CancelNotificationAsync(accountId);
            }
        }
    }
}
