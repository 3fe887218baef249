/*
 * Base view model for the app's pages. It keeps bindable flags for device conditions (Bluetooth,
 * Bluetooth permission, location services, background app refresh, restricted background data,
 * connectivity) and turns them into one warning banner. It uses two subscription tiers: app
 * lifecycle events, held between OnNavigatedTo and OnNavigatedFrom, and device-state and
 * forced-navigation events, held while IsActive is true. Each state handler updates its flag and
 * then calls EvaluateWarningConditions, which works out the banner on a background task and
 * assigns it on the main thread. It also runs the Android permission flows for Bluetooth scanning
 * and location, with rationale dialogs gated by a persisted flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Localize;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.SystemMonitor;
using Cytebex.Services.Platform.Web;
using PatientApp.Data;
using PatientApp.Data.Enums;
using PatientApp.Features.PatientNotifier;
using PatientApp.Features.Shared;
using PatientApp.Utilities;
using Prism;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Permissions;
using Xamarin.Essentials;
using Cytebex.Services.Platform.Data;
using PatientApp.PIM;
using PatientApp.Features.Setup;
using PermissionStatus = Cytebex.Services.Platform.Permissions.PermissionStatus;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// Derived pages customise behaviour through the virtual members: ShouldShowWarnings,
    /// IsServerUnavailable, the lifecycle callbacks and the four subscribe and unsubscribe hooks.
    /// An override of a subscribe hook needs a matching override of its unsubscribe hook, so that
    /// every handler added is also removed.
    /// </summary>
    public abstract class BaseViewModel : BindableBase, INavigatedAware, ILocalizableViewModel, IActiveAware, IInitialize
    {
        /// <summary>
        /// True only while the "allow all the time" location dialog is open.
        /// RequestPermissionsForLocationServices returns at once while it is set, so an overlapping
        /// call cannot stack a second dialog. It is cleared when the dialog closes or when the flow
        /// throws.
        /// </summary>
        private bool locationDialogDisplayed;
        private bool _isBluetoothEnabled;
        /// <summary>
        /// Starts true, so the LocationServicesOff branch of EvaluateWarningConditions is not taken
        /// before the first real read from ConfigurationService.
        /// </summary>
        private bool _isLocationServicesEnabled = true;
        private bool _isBackgroundAppRefreshEnabled;
        private bool _isRestrictedBackgroundStatus;
        private bool _isInProgress;
        /// <summary>
        /// Starts true for the same reason: no BluetoothPermissionNotGranted banner appears until
        /// the granted state has actually been read.
        /// </summary>
        private bool _isBluetoothPermissionGranted = true;
        private WarningBannerType _warningBanner;
        private bool _isActive;

        /// <summary>
        /// Only the navigation and dialog services are injected. The other services come from the
        /// ServiceUtil locator at construction time, so they must be registered before any derived
        /// view model is created.
        /// </summary>
        public BaseViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
        {
            NavigationService = navigationService;
            PageDialogService = pageDialogService;
            EventService = ServiceUtil.Get<IEvent>();
            ConfigurationService = ServiceUtil.Get<IConfiguration>();
            DeviceService = ServiceUtil.Get<IDevice>();
            PermissionService = ServiceUtil.Get<IPermissions>();

            EtpCommand = new DelegateCommand(NavigateToEtp);
            BackCommand = new DelegateCommand(NavigateBack);
        }

        // Occurs when a View has changed its OnActive property.
        public event EventHandler IsActiveChanged;

        /// <summary>
        /// Computed on every read and never stored. Bindings only see a change when
        /// OnConnectivityStatusChanged or the IsActive setter raises PropertyChanged for it.
        /// </summary>
        public bool IsInternetAvailable => ConfigurationService.GetConnectivityStatus() == ConnectivityStatus.ConnectedReachable;

        /// <summary>
        /// A single failure counted by IWeb is enough to report the server as unavailable.
        /// EvaluateWarningConditions only consults this value before setup is complete.
        /// </summary>
        public virtual bool IsServerUnavailable => ServiceUtil.Get<IWeb>().ServerFailureCount >= 1;

        public bool IsBluetoothEnabled
        {
            get => _isBluetoothEnabled;
            set => SetProperty(ref _isBluetoothEnabled, value);
        }

        public bool IsLocationServicesEnabled
        {
            get => _isLocationServicesEnabled;
            set => SetProperty(ref _isLocationServicesEnabled, value);
        }

        public bool IsBackgroundAppRefreshEnabled
        {
            get => _isBackgroundAppRefreshEnabled;
            set => SetProperty(ref _isBackgroundAppRefreshEnabled, value);
        }

        public bool IsRestrictedBackgroundStatus
        {
            get => _isRestrictedBackgroundStatus;
            set => SetProperty(ref _isRestrictedBackgroundStatus, value);
        }

        public bool IsInProgress
        {
            get => _isInProgress;
            set => SetProperty(ref _isInProgress, value);
        }

        public bool IsBluetoothPermissionGranted
        {
            get => _isBluetoothPermissionGranted;
            set => SetProperty(ref _isBluetoothPermissionGranted, value);
        }

        // this allows certain derivations to control the requirements to show warnings
        public virtual bool ShouldShowWarnings => true;

        /// <summary>
        /// Holds one banner at a time: the highest-priority condition picked by
        /// EvaluateWarningConditions, or None. It is written only from the main-thread callback in
        /// that method.
        /// </summary>
        public WarningBannerType WarningBanner
        {
            get => _warningBanner;
            set => SetProperty(ref _warningBanner, value);
        }

        public ICommand EtpCommand { get; }
        public ICommand BackCommand { get; }

        protected INavigationService NavigationService { get; }
        protected IPageDialogService PageDialogService { get; }
        protected IConfiguration ConfigurationService { get; }
        protected IEvent EventService { get; }
        protected IDevice DeviceService { get; }
        protected IPermissions PermissionService { get; }

        public virtual void OnAppearing()
        {
            Log.Info(LogEnum.UI, GetType().Name);
        }

        public virtual void OnDisappearing()
        {
            Log.Info(LogEnum.UI, GetType().Name);
        }

        /// <summary>
        /// When the IPIM service reports an execution in progress, the user gets a notification
        /// asking them to keep the app in the foreground. OnForegrounded cancels that notification.
        /// </summary>
        public virtual void OnBackgrounded()
        {
            Log.Info(LogEnum.UI, GetType().Name);

            bool executionInProgress = ServiceUtil.Get<IPIM>().ExecutionInProgress;

            if (executionInProgress)
            {
                NotificationFactory.ShowNotification(NotificationFactory.KeepAppInForeground);
            }

            // iOS doesn't trigger OnDisappearing when the app is backgrounded
            if (ConfigurationService.IsiOS)
            {
                OnDisappearing();
            }
        }

        public virtual void OnForegrounded()
        {
            Log.Info(LogEnum.UI, GetType().Name);

            // Cancelled whether or not one was shown, so returning to the foreground always clears
            // a leftover notification.
            NotificationFactory.CancelNotification(NotificationFactory.KeepAppInForeground);

            // iOS doesn't trigger OnAppearing when the app is foregrounded
            if (ConfigurationService.IsiOS)
            {
                OnAppearing();
            }
        }

        /// <summary>
        /// Runs on AppDestroyedEvent and removes both subscription tiers. It also removes its own
        /// AppDestroyedEvent subscription, which UnsubscribeFromEvents does not touch.
        /// </summary>
        protected virtual void UnsubscribeWhenDestroyed()
        {
            UnsubscribeWhenInactive();
            UnsubscribeFromEvents();
            EventService.Unsubscribe<AppDestroyedEvent>(UnsubscribeWhenDestroyed);
        }

        /// <summary>
        /// Receiving WhenActivated event
        /// </summary>
        public virtual void OnActivated()
        {
            // Values come fresh from ConfigurationService. SetProperty only notifies when a value
            // changes, so the explicit RaisePropertyChanged makes bindings re-read the value even
            // when it is unchanged.
            IsLocationServicesEnabled = ConfigurationService.IsLocationServicesEnabled;
            RaisePropertyChanged(nameof(IsLocationServicesEnabled));

            IsBluetoothPermissionGranted = ConfigurationService.IsBluetoothPermissionGranted;
            RaisePropertyChanged(nameof(IsBluetoothPermissionGranted));

            // An inactive view model still refreshes its flags, but only the active one recomputes
            // its banner.
            if (IsActive)
            {
                EvaluateWarningConditions();
            }
        }

        /// <summary>
        /// Initialize with navigation parameters
        /// NOTE: This method is invoked prior to navigation happens.
        /// To handle things after navigation use <see cref="INavigatedAware.OnNavigatedTo"/>
        /// </summary>
        /// <param name="parameters"></param>
        public virtual void Initialize(INavigationParameters parameters)
        {
            Log.Info(LogEnum.UI, GetType().Name);
        }

        /// <summary>
        /// Pairs with OnNavigatedFrom: the lifecycle tier is added here and removed there.
        /// </summary>
        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
            Log.Info(LogEnum.UI, GetType().Name);

            SubscribeToEvents();

            // On Android, RepopulateText also re-evaluates the warnings right after navigation.
            if (ConfigurationService.IsAndroid)
            {
                RepopulateText();
            }
        }

        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
            Log.Info(LogEnum.UI, GetType().Name);

            UnsubscribeFromEvents();
        }

        /// <summary>
        /// In this base version no text is reloaded. It only re-evaluates warnings and logs. It
        /// runs on LanguageChangedEvent and, on Android, after each navigation to the page.
        /// </summary>
        public virtual void RepopulateText()
        {
            // Sometimes WhenActivated will be called after navigation and a refresh will be skipped because the view is not active, this is to catch cases like that
            EvaluateWarningConditions();

            Log.Debug(LogEnum.UI, GetType().Name);
        }

        // Occurs when the IsActive property has changed. When it is active, it will subscribe to events
        // and when it is inactive, it will unsubscribe from them.
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // The field is assigned directly rather than through SetProperty. As a result, no
                // change notification is raised for IsActive, and the branch below runs on every
                // assignment, not only when the value changes.
                _isActive = value;

                if (_isActive)
                {
                    Log.Info(LogEnum.UI, GetType().Name);

                    // Five flags are read fresh, then all six properties raise PropertyChanged,
                    // including the computed IsInternetAvailable, so bindings refresh even where
                    // SetProperty saw no change.
                    IsBluetoothEnabled = DeviceService.BluetoothEnabled;
                    IsLocationServicesEnabled = ConfigurationService.IsLocationServicesEnabled;
                    IsBackgroundAppRefreshEnabled = ConfigurationService.IsBackgroundAppRefreshEnabled;
                    IsRestrictedBackgroundStatus = ConfigurationService.IsRestrictBackgroundDataEnabled;
                    IsBluetoothPermissionGranted = ConfigurationService.IsBluetoothPermissionGranted;
                    RaisePropertyChanged(nameof(IsBluetoothEnabled));
                    RaisePropertyChanged(nameof(IsInternetAvailable));
                    RaisePropertyChanged(nameof(IsLocationServicesEnabled));
                    RaisePropertyChanged(nameof(IsBackgroundAppRefreshEnabled));
                    RaisePropertyChanged(nameof(IsRestrictedBackgroundStatus));
                    RaisePropertyChanged(nameof(IsBluetoothPermissionGranted));

                    // Called after the flags are refreshed so the banner is based on current
                    // values. The active-only subscriptions are added afterwards.
                    EvaluateWarningConditions();

                    SubscribeWhenActive();
                }
                else
                {
                    Log.Info(LogEnum.UI, GetType().Name);

                    // Deactivation drops only the device-state tier. The lifecycle tier stays
                    // until OnNavigatedFrom or AppDestroyedEvent.
                    UnsubscribeWhenInactive();
                }
            }
        }

        public void NavigateToEtp()
        {
        }

        public void NavigateBack()
        {
            NavigationHelper.TestableGoBackAsync(NavigationService);
        }

        /// <summary>
        /// Both branches write the same debug entry. The banner is re-evaluated whether Bluetooth
        /// turned on or off.
        /// </summary>
        public virtual void BluetoothStateChanged(bool isEnabled)
        {
            IsBluetoothEnabled = isEnabled;

            if (IsBluetoothEnabled)
            {
                Log.Debug(LogEnum.UI, GetType().Name);
            }
            else
            {
                Log.Debug(LogEnum.UI, GetType().Name);
            }

            EvaluateWarningConditions();
        }

        /// <summary>
        /// Called with the event's bool payload while the page is active. It stores the value and
        /// recomputes the banner.
        /// </summary>
        public virtual void LocationStateUpdated(bool isLocationEnabled)
        {
            Log.Debug(LogEnum.UI, GetType().Name, isLocationEnabled);

            IsLocationServicesEnabled = isLocationEnabled;
            EvaluateWarningConditions();
        }

        public virtual void BackgroundAppRefreshStateUpdated(bool isBackgroundAppRefreshEnabled)
        {
            Log.Debug(LogEnum.UI, GetType().Name, isBackgroundAppRefreshEnabled);

            IsBackgroundAppRefreshEnabled = isBackgroundAppRefreshEnabled;
            EvaluateWarningConditions();
        }

        public virtual void RestrictedBackgroundDataStateUpdated(bool isRestrictedBackgroundStatus)
        {
            Log.Info(LogEnum.UI, GetType().Name, isRestrictedBackgroundStatus);

            IsRestrictedBackgroundStatus = isRestrictedBackgroundStatus;
            EvaluateWarningConditions();
        }

        /// <summary>
        /// Lifecycle tier. UnsubscribeFromEvents mirrors it for every event except
        /// AppDestroyedEvent, which UnsubscribeWhenDestroyed removes.
        /// </summary>
        protected virtual void SubscribeToEvents()
        {
            EventService.Subscribe<LanguageChangedEvent>(RepopulateText);
            EventService.Subscribe<AppBackgroundedEvent>(OnBackgrounded);
            EventService.Subscribe<AppForegroundedEvent>(OnForegrounded);
            EventService.Subscribe<AppActivatedEvent>(OnActivated);
            EventService.Subscribe<AppDestroyedEvent>(UnsubscribeWhenDestroyed);
        }

        protected virtual void UnsubscribeFromEvents()
        {
            EventService.Unsubscribe<LanguageChangedEvent>(RepopulateText);
            EventService.Unsubscribe<AppBackgroundedEvent>(OnBackgrounded);
            EventService.Unsubscribe<AppForegroundedEvent>(OnForegrounded);
            EventService.Unsubscribe<AppActivatedEvent>(OnActivated);
        }

        /// <summary>
        /// Device-state tier. Connectivity arrives through a plain .NET event on
        /// ConfigurationService, and the rest through EventService, where a second type argument is
        /// the payload type passed to the handler. Each line must match UnsubscribeWhenInactive
        /// with the same handler method group, or the handler stays attached.
        /// </summary>
        protected virtual void SubscribeWhenActive()
        {
            ConfigurationService.ConnectivityStatusChanged += OnConnectivityStatusChanged;
            EventService.Subscribe<BluetoothStateChangedEvent, bool>(BluetoothStateChanged);
            EventService.Subscribe<ShowHeartDeviceUnpairedDialogEvent>(ShowHeartDeviceUnpairedDialog);
            EventService.Subscribe<BackgroundAppRefreshStateChangeEvent, bool>(BackgroundAppRefreshStateUpdated);
            EventService.Subscribe<RestrictedBackgroundStatusStateChangeEvent, bool>(RestrictedBackgroundDataStateUpdated);
            EventService.Subscribe<UpdateTermsEvent>(TnCUpdated);
            EventService.Subscribe<UpdateCompatibilityEvent, string>(CompatibilityUpated);
            EventService.Subscribe<LocationServicesStateChangeEvent, bool>(LocationStateUpdated);
            EventService.Subscribe<PatientNotiferTriggeredEvent>(OnPatientNotiferTriggered);
        }

        protected virtual void UnsubscribeWhenInactive()
        {
            ConfigurationService.ConnectivityStatusChanged -= OnConnectivityStatusChanged;
            EventService.Unsubscribe<BluetoothStateChangedEvent, bool>(BluetoothStateChanged);
            EventService.Unsubscribe<ShowHeartDeviceUnpairedDialogEvent>(ShowHeartDeviceUnpairedDialog);
            EventService.Unsubscribe<BackgroundAppRefreshStateChangeEvent, bool>(BackgroundAppRefreshStateUpdated);
            EventService.Unsubscribe<RestrictedBackgroundStatusStateChangeEvent, bool>(RestrictedBackgroundDataStateUpdated);
            EventService.Unsubscribe<UpdateTermsEvent>(TnCUpdated);
            EventService.Unsubscribe<UpdateCompatibilityEvent, string>(CompatibilityUpated);
            EventService.Unsubscribe<LocationServicesStateChangeEvent, bool>(LocationStateUpdated);
            EventService.Unsubscribe<PatientNotiferTriggeredEvent>(OnPatientNotiferTriggered);
        }

        /// <summary>
        /// Connectivity availability is recomputed on read, so raising PropertyChanged is all the
        /// binding needs.
        /// </summary>
        protected virtual void OnConnectivityStatusChanged(object sender, ConnectivityStatusChangedEventArgs args)
        {
            RaisePropertyChanged(nameof(IsInternetAvailable));

            // For example, profiles WiFi and Cellular are logged as "(WiFi, Cellular)" next to the
            // reported status and Xamarin.Essentials' NetworkAccess.
            string profiles = "(" + string.Join(", ", args.ConnectionProfiles) + ")";
            Log.Verify(LogEnum.UI, GetType().Name, args.ConnectivityStatus, Connectivity.NetworkAccess, profiles);

            EvaluateWarningConditions();
        }

        /// <summary>
        /// The banner is computed inside a fire-and-forget task so that the repository and service
        /// lookups stay off the caller's thread. Only the final assignment goes back to the main
        /// thread.
        /// </summary>
        protected virtual void EvaluateWarningConditions()
        {
            TaskUtil.FireAndForget(() =>
            {
                WarningBannerType warningBarType = WarningBannerType.None;
                // Any recorded terms acceptance enables the Bluetooth, permission and location
                // banners. Those banners are still suppressed on TermsViewModel itself.
                bool displayTnc = Repository.Get<IAppDAO>().AppData.TncAccepted.Any();
                bool setupComplete = Repository.Get<IAppDAO>().AppData.SetupComplete;
                // The match is on the exact runtime type name. So the storage,
                // battery-optimisation and restricted-background banners can appear only on
                // HomeViewModel, and only when setup is complete and ShouldShowWarnings allows it.
                bool page = GetType().Name == "HomeViewModel";
                bool isTnc = GetType().Name == "TermsViewModel";

                // check conditions in order of importance (storage memory cleanup then connectivity then bluetooth)
                if (ShouldShowWarnings && setupComplete && page && ServiceUtil.Get<IFileSystem>().IsStorageMemoryLow)
                {
                    // The first matching branch wins. For example, low storage on the home page
                    // while offline shows StorageMemoryLow, not NetworkNotAvailable.
                    warningBarType = WarningBannerType.StorageMemoryLow;
                }
                else if (!IsInternetAvailable)
                {
                    // Connectivity is not gated by setup, terms or page. For example, offline with
                    // Bluetooth also off shows only NetworkNotAvailable.
                    warningBarType = WarningBannerType.NetworkNotAvailable;
                }
                else if ((!IsBluetoothEnabled) && (displayTnc) && (!isTnc))
                {
                    warningBarType = WarningBannerType.BluetoothDisabled;
                }
                else if ((!IsBluetoothPermissionGranted) && (displayTnc) && (!isTnc) && PermissionService.IsAndroid12OrGreater)
                {
                    // Applies only when PermissionService reports Android 12 or later. On earlier
                    // versions a missing Bluetooth permission never produces a banner.
                    warningBarType = WarningBannerType.BluetoothPermissionNotGranted;
                }
                else if ((!IsLocationServicesEnabled) && (displayTnc) && (!isTnc))
                {
                    warningBarType = WarningBannerType.LocationServicesOff;
                }
                else if (ShouldShowWarnings && setupComplete && page && !ServiceUtil.Get<ISystemMonitor>().IsIgnoringBatteryOptimizations)
                {
                    // Shown when the system monitor reports that the app is not ignoring battery
                    // optimisations. A missing battery exemption outranks restricted background
                    // data.
                    warningBarType = WarningBannerType.NotIgnoringBatteryOptimizations;
                }
                else if (ShouldShowWarnings && setupComplete && IsRestrictedBackgroundStatus && page)
                {
                    warningBarType = WarningBannerType.RestrictedBackgroundStatus;
                }
                else if (!setupComplete)
                {
                    // Server Unavailable warning banner in case system locale through system update fails. Reverting this may cause a break.
                    if (IsServerUnavailable || Repository.Get<IAppDAO>().AppData.LastSuccessfulSystemLocale == null)
                    {
                        // Reached only before setup is complete. Either a counted server failure
                        // or no stored successful system locale gives ServerUnavailable; otherwise
                        // the banner stays None.
                        warningBarType = WarningBannerType.ServerUnavailable;
                    }
                }

                // WarningBanner is bound to the UI, so it is assigned on the main thread even
                // though it was computed on the background task.
                ConfigurationService.RunOnMainThread(() => WarningBanner = warningBarType);

                Log.Info(LogEnum.UI, GetType().Name, warningBarType);
            });
        }

        /// <summary>
        /// Navigates to TermsPage unless the current navigation path already contains that text, so
        /// repeated events do not push the page twice. The navigation call is not awaited.
        /// </summary>
        protected virtual void TnCUpdated()
        {
            string currentView = NavigationHelper.TestableGetNavigationUriPath(NavigationService);
            Log.Debug(LogEnum.UI, GetType().Name, currentView);
            if (!currentView.Contains("TermsPage"))
            {
                NavigationHelper.TestableNavigateAsyncWithParams(NavigationService, "TermsPage", useModalNavigation: false);
            }
        }

        /// <summary>
        /// Ignores a null or empty state. Otherwise it opens CompatibilityPage unless that page is
        /// already in the current path.
        /// </summary>
        protected virtual void CompatibilityUpated(string state)
        {
            string currentView = NavigationHelper.TestableGetNavigationUriPath(NavigationService);
            Log.Debug(LogEnum.UI, GetType().Name, currentView);
            if (!currentView.Contains("CompatibilityPage") && !string.IsNullOrEmpty(state))
            {
                NavigationHelper.TestableNavigateAsyncWithParams(NavigationService, "CompatibilityPage", useModalNavigation: false);
            }
        }

        /// <summary>
        /// Same guard pattern: the notifier page is pushed only when "PatientNotifierPage" is not
        /// in the current path.
        /// </summary>
        protected virtual void OnPatientNotiferTriggered()
        {
            string currentView = NavigationHelper.TestableGetNavigationUriPath(NavigationService);
            Log.Info(LogEnum.UI, GetType().Name, currentView);
            if (!currentView.Contains("PatientNotifierPage"))
            {
                NavigationHelper.TestableNavigateAsyncWithParams(NavigationService, "PatientNotifierPage", useModalNavigation: false);
            }
        }

        // I know it doesn't belong in the VM, but shoving it in EvaluateWarningConditions
        // vs. QuickStart/StartSensor is tough.
        protected async void ShowHeartDeviceUnpairedDialog()
        {
            // This method is async void, so the event service cannot await it, and an exception
            // thrown after an await reaches no caller. Nothing happens unless setup is already
            // complete.
            IAppDAO appDAO = Repository.Get<IAppDAO>();

            // Start SetupFlow only when setup is complete.
            if (appDAO.AppData.SetupComplete)
            {
                Log.Verify(LogEnum.UI, GetType().Name);

                // The alert has a single button, so dismissing it always continues into the reset
                // below.
                await PageDialogService.DisplayAlertAsync("msg.title.heartdevice_unpaired".Localize(), "msg.text.heartdevice_unpaired".Localize(), "label.pair_now".Localize()).ConfigureAwait(true);

                Log.Info(LogEnum.UI, GetType().Name);

                // The device-state tier is dropped first so that no further state events reach
                // this view model during the reset. SetupComplete is then saved as false before
                // the absolute URI, which starts with "/", rebuilds the navigation stack at
                // PatientInfoPage.
                UnsubscribeWhenInactive();
                appDAO.AppData.SetupComplete = false;
                await appDAO.SaveAsync().ConfigureAwait(true);
                await NavigationHelper.TestableNavigateAsyncWithParams(NavigationService, "/CytebexNavigationPage/GettingStartedPage/PatientInfoPage", useModalNavigation: false).ConfigureAwait(false);

                Log.Info(LogEnum.UI, GetType().Name);
            }
        }

        /// <summary>
        /// Runs only on Android and only for the active view model. Android 12 or later requests
        /// the Bluetooth scan permission; earlier versions request location instead. In both cases
        /// BatteryOptimizationCheckEvent is published once the request task completes, whatever its
        /// outcome.
        /// </summary>
        protected void RequestPermissionsForBluetooth()
        {
            if (ConfigurationService.IsAndroid && IsActive)
            {
                // Android 12 checks
                if (PermissionService.IsAndroid12OrGreater)
                {
                    RequestBluetoothPermissionIfRequired().ContinueWith(task => EventService.Publish<BatteryOptimizationCheckEvent>()).ContinueWithExceptionLogging();
                }
                else
                {
                    RequestLocationPermissionIfRequired().ContinueWith(task => EventService.Publish<BatteryOptimizationCheckEvent>()).ContinueWithExceptionLogging();
                }
            }
        }

        protected async Task RequestLocationPermissionIfRequired()
        {
            // Request the Location services before first Bluetooth attempt/authorization
            // Setup
            await RequestPermissionsForLocationServices().ConfigureAwait(true);

            // Re-read after the dialogs close, and notified explicitly so that bindings update
            // even if the value is unchanged.
            IsLocationServicesEnabled = ConfigurationService.IsLocationServicesEnabled;
            RaisePropertyChanged(nameof(IsLocationServicesEnabled));
        }

        protected async Task RequestBluetoothPermissionIfRequired()
        {
            await RequestPermissionsForBluetoothServices().ConfigureAwait(true);

            // Refreshed from ConfigurationService after the request. Here SetProperty alone
            // notifies, so bindings only hear about actual changes.
            IsBluetoothPermissionGranted = ConfigurationService.IsBluetoothPermissionGranted;
            NotificationFactory.CancelNearbyDevicesPermissionOffNotificationIfNeeded();
        }

        /// <summary>
        /// Treats null as empty and cuts the path at the first '?'. For example, "TermsPage?id=5"
        /// becomes "TermsPage", and a path without '?' is returned unchanged.
        /// </summary>
        private string RemoveNavigationParameters(string navigationURI)
        {
            //This is because Android will return the navigationURI/GUID as the URL path, while iOS will show the navigationURL/.
            if (navigationURI == null)
            {
                navigationURI = string.Empty;
            }

            if (navigationURI.Contains('?'))
            {
                navigationURI = navigationURI.Substring(0, navigationURI.IndexOf('?'));
            }

            return navigationURI;
        }

        /// <summary>
        /// Request runtime permissions
        /// </summary>
        // Request runtime permissions - Google Android 6.0 (and above) requires to have the Location Services enabled on the device 
        private async Task RequestPermissionsForLocationServices()
        {
            // The guard is set only while the background-location dialog is awaited, so calls
            // arriving during that dialog return at once.
            if (locationDialogDisplayed)
            {
                Log.Debug(LogEnum.UI, GetType().Name);
                return;
            }

            IPermissions permissionService = ServiceUtil.Get<IPermissions>();

            try
            {
                // On Android 11 or later the foreground permission is asked for first, and
                // LocationAlways is handled as a separate second step below. Earlier versions ask
                // for LocationAlways directly.
                AppPermission permission = permissionService.IsAndroid11OrGreater ? AppPermission.ForegroundLocation : AppPermission.LocationAlways;
                // The current status is checked first, so a user who already granted the
                // permission sees no dialog at all.
                PermissionStatus status = permissionService.CheckStatus(permission); // we can just use the statuses we dont need to blindly request.
                Log.Info(LogEnum.UI, GetType().Name, status);

                if (status != PermissionStatus.Granted)
                {
                    // this section is for Android where the user needs to be shown a dialogue that they need to enable the location permissions.
                    // we will also show the dialogue for iOS to disclose why we need the location permissions
                    if (Repository.Get<ISystemDAO>().SystemData.ShouldShowLocationRationaleDialog ?? true)
                    {
                        Log.Info(LogEnum.UI, GetType().Name);

                        // A null flag counts as true, so the rationale appears on first use. It is
                        // set false and saved before the dialog is shown, so it appears at most
                        // once. The Bluetooth flow reads the same flag, so whichever flow runs
                        // first consumes it.
                        Repository.Get<ISystemDAO>().SystemData.ShouldShowLocationRationaleDialog = false;
                        Repository.Get<ISystemDAO>().Save();

                        await SetupDialogFactory.ShowRationaleMessageDialogAsync(PageDialogService, "msg.title.location_services_info".Localize(), "msg.text.location_services_info".Localize()).ConfigureAwait(true);

                        Log.Info(LogEnum.UI, GetType().Name);
                    }

                    Log.Info(LogEnum.UI, GetType().Name);

                    // Requested whether or not the rationale was shown this time.
                    status = await permissionService.RequestAsync(permission).ConfigureAwait(true);

                    Log.Info(LogEnum.UI, GetType().Name, status);
                }

                // in android 12 the background location permission is always required.
                if (status == PermissionStatus.Granted)
                {
                    // Reached only after foreground access is granted on Android 11 or later. If
                    // LocationAlways is still missing, an OK/Cancel alert explains it, with the
                    // platform's name for the "allow all the time" option inserted into the
                    // localized text.
                    if (permissionService.IsAndroid11OrGreater)
                    {
                        status = permissionService.CheckStatus(AppPermission.LocationAlways);

                        Log.Info(LogEnum.UI, GetType().Name, status);

                        if (status != PermissionStatus.Granted)
                        {
                            Log.Info(LogEnum.UI, GetType().Name);

                            string locationAccessString = string.Format("msg.text.location_permiss_bg".Localize(), permissionService.AllowAllTheTimePermissionName);

                            // Set just before the await, so a re-entrant call while the alert is
                            // open returns early instead of opening another alert.
                            locationDialogDisplayed = true;

                            bool result = await PageDialogService.DisplayAlertAsync("msg.title.location_services_info".Localize(), locationAccessString, "label.ok".Localize(), "label.cancel".Localize()).ConfigureAwait(true);

                            // Only OK leads to a LocationAlways request. Cancel leaves the status
                            // as it is and simply logs.
                            if (result)
                            {
                                Log.Info(LogEnum.UI, GetType().Name);

                                status = await permissionService.RequestAsync(AppPermission.LocationAlways).ConfigureAwait(true);
                            }
                            else
                            {
                                Log.Info(LogEnum.UI, GetType().Name);
                            }

                            locationDialogDisplayed = false;

                            Log.Info(LogEnum.UI, GetType().Name, status);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The guard is reset so that a failure cannot block later attempts. The exception
                // is logged and not rethrown, so the returned task completes normally and callers
                // still refresh their flags.
                locationDialogDisplayed = false;

                Log.Error(LogEnum.UI, e);
            }
        }

        /// <summary>
        /// Requests the Bluetooth scan permission. The status is not returned; callers read the
        /// result back through ConfigurationService.IsBluetoothPermissionGranted.
        /// </summary>
        private async Task RequestPermissionsForBluetoothServices()
        {
            IPermissions permissionService = ServiceUtil.Get<IPermissions>();

            // scan is required for android12 onwards
            AppPermission permission = AppPermission.BluetoothScan;
            // Read before any rationale dialog, so it reflects the state before the user is
            // prompted.
            PermissionStatus scanPermissionStatus = permissionService.CheckStatus(permission); // we can just use the statuses we dont need to blindly request.

            Log.Info(LogEnum.UI, GetType().Name, scanPermissionStatus);

            // Uses the same persisted flag as the location rationale. A dialog exception is logged
            // and swallowed, so the permission request below still runs.
            if (Repository.Get<ISystemDAO>().SystemData.ShouldShowLocationRationaleDialog ?? true)
            {
                Log.Info(LogEnum.UI, GetType().Name);

                Repository.Get<ISystemDAO>().SystemData.ShouldShowLocationRationaleDialog = false;
                Repository.Get<ISystemDAO>().Save();

                try
                {
                    await SetupDialogFactory.ShowRationaleMessageDialogAsync(PageDialogService, "msg.title.bluetooth_services_info".Localize(), "msg.text.bluetooth_info_ngq".Localize()).ConfigureAwait(true);
                }
                catch (Exception e)
                {
                    Log.Error(LogEnum.UI, e, e.Message);
                }

                Log.Info(LogEnum.UI, GetType().Name);
            }

            if (scanPermissionStatus != PermissionStatus.Granted)
            {
                // Requested only when the scan permission is not already granted. The new status
                // is used only for the log line below.
                scanPermissionStatus = await permissionService.RequestAsync(permission).ConfigureAwait(true);
            }

            Log.Info(LogEnum.UI, GetType().Name, scanPermissionStatus);
        }
    }
}
