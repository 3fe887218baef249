using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Shared.Utils;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.SystemMonitor;

using PatientApp.PIM;
using PatientApp.Utilities;
using PatientApp.Data;
using PatientApp.Data.Objects;
using PatientApp.Features.Base;

using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Windows.Input;

namespace PatientApp.Features.Home
{
    /// <summary>
    /// Home ViewModel.
    /// </summary>
    public class HomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Image source for the welcome view.
        /// </summary>
        private const string welcomeImageSource = "heart_device_welcome.svg";

        /// <summary>
        /// Image source for the device check successfully view.
        /// </summary>
        private const string deviceCheckedSuccessfullyImageSource = "heart_device_checked.svg";

        /// <summary>
        /// Image source for the device check incomplete view.
        /// </summary>
        private const string deviceCheckIncompleteImageSource = "heart_device_incomplete.svg";

        /// <summary>
        /// Image source for the device check in progress view.
        /// </summary>
        private const string deviceCheckInProgressImageSource = "heart_device_in_progress.svg";

        /// <summary>
        /// Image source showing a picture of a heart device on home page.
        /// </summary>
        private const string heartDeviceImageSource = "heart_device.svg";

        /// <summary>
        /// Image source for the my device button on the home page when the device is not near the ERI.
        /// </summary>
        private const string myDeviceNormalImageSource = "btn_my_heart_device_icon.svg";

        /// <summary>
        /// Image source for the my device button on the home page when the device is near the ERI.
        /// </summary>
        private const string myDeviceNoticeImageSource = "btn_my_heart_device_icon_notice.svg";

        /// <summary>
        /// Image source for the send transmission button on the home page when the button is enabled.
        /// </summary>
        private const string sendTransmissionEnabledImageSource = "btn_send_transmission_icon_enabled.svg";

        /// <summary>
        /// Image source for the send transmission button on the home page when thebutton is disabled.
        /// </summary>
        private const string sendTransmissionDisabledImageSource = "btn_send_transmission_icon_disabled.svg";

        /// <summary>
        /// Image source showing a picture of a headphone equipment.
        /// </summary>
        private const string helpSupportImageSource = "btn_help_support_icon.svg";

        /// <summary>
        /// Image source showing a picture of a transmission log.
        /// </summary>
        private const string historyImageSource = "btn_history_icon.svg";

        /// <summary>
        /// Formatting string for the device check timestamp.
        /// </summary>
        public const string DeviceCheckTimestampFormat = "{0:D}";

        /// <summary>
        /// Storage for the PIM Interface.
        /// </summary>
        private readonly IPIM pim;

        /// <summary>
        /// This bool is used to prevent navigating to another page
        /// if there's already a navigation to another page in progress.
        /// </summary>
        public bool CanNavigate
        {
            get
            {
                return _canNavigate;
            }
            set
            {
                SetProperty(ref _canNavigate, value);
            }
        }

        /// <summary>
        /// Starts true so the navigation buttons work on first display.
        /// </summary>
        private bool _canNavigate = true;

        /// <summary>
        /// Storage for the Primary Message Text resource key.
        /// </summary>
        private string _primaryMessageText;

        /// <summary>
        /// Storage for the Secondary Message Text resource key.
        /// </summary>
        private string _secondaryMessageText;

        /// <summary>
        /// Storage for the Connect Now button text resource key.
        /// </summary>
        private string _connectNowButtonText;

        /// <summary>
        /// Storage for the Device Check Image Source.
        /// </summary>
        private string _deviceCheckImageSource;

        /// <summary>
        /// Storage for the Send Transmission Image Source.
        /// </summary>
        private string _sendTransmissionImageSource;

        /// <summary>
        /// Storage for the My Heart Device Image Source.
        /// </summary>
        private string _myHeartDeviceImageSource;

        /// <summary>
        /// Storage for the Device Check Image Visible.
        /// </summary>
        private bool _deviceCheckImageVisible;

        /// <summary>
        /// Storage for the Animate Ring.
        /// </summary>
        private bool _animateRing;

        /// <summary>
        /// Storage for the In Progress Inner Visible.
        /// </summary>
        private bool _inProgressInnerVisible;

        /// <summary>
        /// Storage for the In Progress Ring Visible.
        /// </summary>
        private bool _inProgressRingVisible;

        /// <summary>
        /// Storage for the Connect Now Button Visible.
        /// </summary>
        private bool _connectNowButtonVisible;

        /// <summary>
        /// Storage for the Connect Now Button Enabled.
        /// </summary>
        private bool _connectNowButtonEnabled;

        /// <summary>
        /// Storage for Has Send Transmission Button Value.
        /// </summary>
        private bool _hasSendTransmissionButton;

        /// <summary>
        /// Initializes a new instance of the HomeViewModel.
        /// </summary>
        /// <param name="navigationService">The navigation navigationService.</param>
        /// <param name="pageDialogService">The page dialog service.</param>
        public HomeViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            this.pim = ServiceUtil.Get<IPIM>();
            // Can-execute reads ConnectNowButtonEnabled. Prism re-queries it whenever
            // ConnectNowButtonVisible or ConnectNowButtonEnabled raises a change.
            this.ConnectNowCommand = new DelegateCommand(this.ConnectNow, () => this.ConnectNowButtonEnabled)
                .ObservesProperty(() => this.ConnectNowButtonVisible)
                .ObservesProperty(() => this.ConnectNowButtonEnabled);
            this.SendTransmissionCommand = new DelegateCommand(this.NavigateToManualTransmissionAsync, () => this.ConnectNowButtonEnabled)
                .ObservesCanExecute(() => this.CanNavigate);
            // Each navigation command is gated by CanNavigate. The handlers clear it while
            // navigating, so a second tap cannot push another page.
            this.MyDeviceCommand = new DelegateCommand(this.NavigateToMyDevice).ObservesCanExecute(() => this.CanNavigate);
            this.HistoryCommand = new DelegateCommand(this.NavigateToHistory).ObservesCanExecute(() => this.CanNavigate);
            this.SupportCommand = new DelegateCommand(this.NavigateToSupport).ObservesCanExecute(() => this.CanNavigate);
            // Sets the initial icon; later changes come from OnDeviceBatteryStatusChangedEvent.
            this.UpdateMyHeartDeviceImage();

            // Every subscription needs a matching unsubscribe in UnsubscribeWhenDestroyed, or a
            // destroyed instance keeps receiving events.
            EventService.Subscribe<ProfileUpdateEvent, int>(this.OnProfileUpdate);
            EventService.Subscribe<ProfileSyncSuccessfulEvent>(this.OnProfileUpdates);
            EventService.Subscribe<PIM.DeviceProfileExecution.ConnectingEvent>(this.OnConnecting);
            EventService.Subscribe<PIM.DeviceProfileExecution.SuccessfulEvent, PIM.DeviceProfileExecution.SuccessArgs>(this.OnWorkflowSuccess);
            EventService.Subscribe<PIM.DeviceProfileExecution.FailedEvent, PIM.DeviceProfileExecution.DeviceProfileFailureReason>(this.OnWorkflowFailure);
            EventService.Subscribe<PIM.DeviceProfileExecution.CanceledEvent>(this.OnWorkflowCanceled);
            EventService.Subscribe<DeviceBatteryStatusChangedEvent>(this.OnDeviceBatteryStatusChangedEvent);
            EventService.Subscribe<PermissionGrantedEvent, AppPermission>(this.OnPermissionGranted);

            // A notifier already flagged in the stored app data is handled as soon as the view
            // model is built.
            if (Repository.Get<IAppDAO>().AppData.PatientNotifierTriggered)
            {
                this.OnPatientNotiferTriggered();
            }
        }

        /// <summary>
        /// Gets resource key for the application name message.
        /// </summary>
        public string ApplicationNameText
        {
            get
            {
                return "label.appname".Localize();
            }
        }

        /// <summary>
        /// Gets resource key for the send transmission button message.
        /// </summary>
        public string SendTransmissionButtonText
        {
            get
            {
                return "label.send_transmission".Localize();
            }
        }

        /// <summary>
        /// Gets resource key for the my device button message.
        /// </summary>
        public string MyHeartDeviceButtonText
        {
            get
            {
                return "label.my_heart_device".Localize();
            }
        }

        /// <summary>
        /// Gets the history text to be displayed in the button.
        /// </summary>
        public string HistoryButtonText
        {
            get
            {
                return "label.history".Localize();
            }
        }

        /// <summary>
        /// Gets the help and support text to be displayed in the button.
        /// </summary>
        public string SupportButtonText
        {
            get
            {
                return "label.help_and_support".Localize();
            }
        }

        /// <summary>
        /// Gets or sets the PrimaryMessageText to be displayed to the user.
        /// </summary>
        /// <value>The PrimaryMessageText.</value>
        public string PrimaryMessageText
        {
            // Holds a resource key and localizes it on read. After a language switch,
            // RepopulateText only needs to raise the change.
            get => this._primaryMessageText?.Localize() ?? string.Empty;
            set => this.SetProperty(ref this._primaryMessageText, value);
        }

        /// <summary>
        /// Gets or sets the SecondaryMessageText to be displayed to the user.
        /// </summary>
        /// <value>The SecondaryMessageText.</value>
        public string SecondaryMessageText
        {
            get
            {
                // Only this key has the timestamp substituted into its localized text. Every other
                // key is just localized, and a null key yields an empty string.
                if ((this._secondaryMessageText ?? string.Empty).Equals("label.device_check_last_time"))
                {
                    // "---" is shown when no successful interaction has been recorded. Otherwise
                    // the date is formatted with the "{0:D}" long date pattern.
                    string timestamp = this.pim.MostRecentSuccessfulDeviceInteractionTimestamp?.FormatForDisplay(DeviceCheckTimestampFormat) ?? "---";

                    // The day of the week is removed only from a real date, never from the "---"
                    // placeholder.
                    if (!timestamp.Equals("---"))
                    {
                        timestamp = timestamp.RemoveDayOfTheWeek(true);
                    }

                    // The localized text must carry a {0} placeholder for the timestamp. Without
                    // it the date is dropped, and malformed braces make string.Format throw
                    // FormatException. Invariant culture applies only to this outer format,
                    // because the date is already a string.
                    string lastsMessage = string.Format(CultureInfo.InvariantCulture, this._secondaryMessageText.Localize(), timestamp);

                    // Logged on every read, so each binding refresh of this property writes one
                    // log entry.
                    Log.Info(LogEnum.HOME_SECONDARY_MSG, null, args: new object[] { lastsMessage });

                    return lastsMessage;
                }

                return this._secondaryMessageText?.Localize() ?? string.Empty;
            }
            set
            {
                // Raised without an equality check because the getter's text also depends on the
                // last interaction timestamp. Assigning the same key again still refreshes the
                // displayed date.
                this._secondaryMessageText = value;
                this.RaisePropertyChanged(nameof(this.SecondaryMessageText));
            }
        }

        /// <summary>
        /// Gets or sets the ConnectNowButtonText to be displayed to the user.
        /// </summary>
        /// <value>The ConnectNowButtonText.</value>
        public string ConnectNowButtonText
        {
            get => this._connectNowButtonText?.Localize() ?? string.Empty;
            set => this.SetProperty(ref this._connectNowButtonText, value);
        }

        /// <summary>
        /// Gets or sets the DeviceCheckImageSource to be displayed to the user.
        /// </summary>
        /// <value>The device check image source.</value>
        public string DeviceCheckImageSource
        {
            get => this._deviceCheckImageSource;
            set => this.SetProperty(ref this._deviceCheckImageSource, value);
        }

        /// <summary>
        /// Gets or sets the SendTransmissionImageSource to be displayed to the user.
        /// </summary>
        /// <value>The send transmission image source.</value>
        public string SendTransmissionImageSource
        {
            get => this._sendTransmissionImageSource;
            set => this.SetProperty(ref this._sendTransmissionImageSource, value);
        }

        /// <summary>
        /// Gets or sets the MyHeartDeviceImageSource to be displayed to the user.
        /// </summary>
        /// <value>The my heart device image source.</value>
        public string MyHeartDeviceImageSource
        {
            get => this._myHeartDeviceImageSource;
            set => this.SetProperty(ref this._myHeartDeviceImageSource, value);
        }

        /// <summary>
        /// Gets or sets the DeviceCheckImageVisible to be displayed to the user.
        /// </summary>
        /// <value>The DeviceCheckImageVisible.</value>
        public bool DeviceCheckImageVisible
        {
            get => this._deviceCheckImageVisible;
            set => this.SetProperty(ref this._deviceCheckImageVisible, value);
        }

        /// <summary>
        /// Gets or sets the AnimateRing to be displayed to the user.
        /// </summary>
        /// <value>The AnimateRing.</value>
        public bool AnimateRing
        {
            get => this._animateRing;
            set => this.SetProperty(ref this._animateRing, value);
        }

        /// <summary>
        /// Gets or sets the InProgressInnerVisible to be displayed to the user.
        /// </summary>
        /// <value>The InProgressInnerVisible.</value>
        public bool InProgressInnerVisible
        {
            get => this._inProgressInnerVisible;
            set => this.SetProperty(ref this._inProgressInnerVisible, value);
        }

        /// <summary>
        /// Gets or sets the InProgressRingVisible to be displayed to the user.
        /// </summary>
        /// <value>The InProgressRingVisible.</value>
        public bool InProgressRingVisible
        {
            get => this._inProgressRingVisible;
            set => this.SetProperty(ref this._inProgressRingVisible, value);
        }

        /// <summary>
        /// Gets or sets the ConnectNowButtonVisible to be displayed and selected by the user.
        /// </summary>
        /// <value>The ConnectNowButtonVisible.</value>
        public bool ConnectNowButtonVisible
        {
            get => this._connectNowButtonVisible;
            set => this.SetProperty(ref this._connectNowButtonVisible, value);
        }

        /// <summary>
        /// Gets or sets whether the ConnectNowButtonEnabled is visible to the user.
        /// </summary>
        /// <value>The ConnectNowButtonEnabled.</value>
        public bool ConnectNowButtonEnabled
        {
            get
            {
                return this._connectNowButtonEnabled;
            }

            set
            {
                this.SetProperty(ref this._connectNowButtonEnabled, value);
                // The send transmission icon always follows this flag and is reassigned even when
                // the value did not change.
                this.SendTransmissionImageSource = value ? sendTransmissionEnabledImageSource : sendTransmissionDisabledImageSource;
            }
        }

        /// <summary>
        /// Gets or sets whether the Send Transmission Button button is visible.
        /// </summary>
        /// <value>The HasSendTransmissionButton.</value>
        public bool HasSendTransmissionButton
        {
            get => this._hasSendTransmissionButton;
            set => this.SetProperty(ref this._hasSendTransmissionButton, value);
        }

        /// <summary>
        /// Gets the ConnectNowCommand property.
        /// </summary>
        public ICommand ConnectNowCommand { get; }

        /// <summary>
        /// Gets the SendTransmissionCommand property.
        /// </summary>
        public ICommand SendTransmissionCommand { get; }

        /// <summary>
        /// Gets the MyDeviceCommand property.
        /// </summary>
        public ICommand MyDeviceCommand { get; }

        /// <summary>
        /// Gets the HistoryCommand property.
        /// </summary>
        public ICommand HistoryCommand { get; }

        /// <summary>
        /// Gets the SupportCommand property.
        /// </summary>
        public ICommand SupportCommand { get; }

        /// <summary>
        /// Gets the HistoryImageSource property.
        /// </summary>
        public static string HistoryImageSource
        {
            get
            {
                return historyImageSource;
            }
        }

        /// <summary>
        /// Gets the HelpSupportImageSource property.
        /// </summary>
        public static string HelpSupportImageSource
        {
            get
            {
                return helpSupportImageSource;
            }
        }

        /// <summary>
        /// Gets the device image.
        /// </summary>
        public string HeartDeviceImageSource
        {
            get
            {
                return heartDeviceImageSource;
            }
        }

        /// <summary>
        /// Gets the device check in progress image.
        /// </summary>
        public string DeviceInProgressImageSource
        {
            get
            {
                return deviceCheckInProgressImageSource;
            }
        }

        /// <summary>
        /// Called when the view appears.
        /// </summary>
        public override void OnAppearing()
        {
            // Read before base.OnAppearing so the Bluetooth state is current when the panel is
            // refreshed at the end.
            this.IsBluetoothEnabled = DeviceService.BluetoothEnabled;

            base.OnAppearing();

            // Stopping the timer means only the first appearance after launch logs the perceived
            // launch time.
            if (TimerUtil.IsTimerRunning("LaunchToFirstScreen"))
            {
                Log.Info(LogEnum.HOME_PERCEIVED_LAUNCH_TIME_MS, null, args: new object[] { TimerUtil.StopTimer("LaunchToFirstScreen").TotalMilliseconds });
            }

            // Refreshed on every appearance, so state changes made while another page was shown
            // are picked up.
            this.RefreshTransmitterStatusPanel();
        }

        /// <summary>
        /// Called when the view entered gets navigated.
        /// </summary>
        /// <param name="parameters">Navigation parameters when enter page.</param>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Re-read on every navigation, so profile changes that happened while away are
            // reflected.
            this.HasSendTransmissionButton = this.pim.IsPatientInitiatedFollowupEnabled;
            this.IsLocationServicesEnabled = this.ConfigurationService.IsLocationServicesEnabled;
            // Raised explicitly so bindings re-read the inherited value.
            this.RaisePropertyChanged(nameof(this.IsLocationServicesEnabled));
            this.IsBluetoothPermissionGranted = this.ConfigurationService.IsBluetoothPermissionGranted;
            this.RaisePropertyChanged(nameof(this.IsBluetoothPermissionGranted));

            // When unpaired, a stored bond-lost result code goes to the application; without one,
            // the unpaired dialog is raised. Bluetooth permissions are requested only when paired.
            var isPaired = Repository.Get<IAppDAO>().AppData.IsPaired;
            if (!isPaired)
            {
                var doVerificationCompleteResultCode = Repository.Get<IAppDAO>().AppData.BondLostResultCode;
                if (doVerificationCompleteResultCode != null)
                {
                    var application = PatientApplication.SharedInstance;
                    application.BondLost(doVerificationCompleteResultCode.Value);
                }
                else
                {
                    EventService.Publish<ShowHeartDeviceUnpairedDialogEvent>();
                }
            }
            else
            {
                this.RequestPermissionsForBluetooth();
            }
        }

        /// <summary>
        /// Called when the parent page is resumed from background.
        /// </summary>
        public override void OnForegrounded()
        {
            base.OnForegrounded();
            this.RequestPermissionsForBluetooth();
            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// Called when the language is changed.
        /// </summary>
        public override void RepopulateText()
        {
            // Every text property localizes on read, so raising these changes is enough to
            // re-render in the new language.
            base.RepopulateText();
            this.RaisePropertyChanged(nameof(this.ApplicationNameText));
            this.RaisePropertyChanged(nameof(this.PrimaryMessageText));
            this.RaisePropertyChanged(nameof(this.SecondaryMessageText));
            this.RaisePropertyChanged(nameof(this.ConnectNowButtonText));
            this.RaisePropertyChanged(nameof(this.SendTransmissionButtonText));
            this.RaisePropertyChanged(nameof(this.MyHeartDeviceButtonText));
            this.RaisePropertyChanged(nameof(this.HistoryButtonText));
            this.RaisePropertyChanged(nameof(this.SupportButtonText));
        }

        /// <summary>
        /// Some resources may come back after being destroyed.
        /// Unsubscribe from events to ensure this doesn't happen.
        /// </summary>
        protected override void UnsubscribeWhenDestroyed()
        {
            base.UnsubscribeWhenDestroyed();

            EventService.Unsubscribe<ProfileUpdateEvent, int>(this.OnProfileUpdate);
            EventService.Unsubscribe<ProfileSyncSuccessfulEvent>(this.OnProfileUpdates);
            EventService.Unsubscribe<PIM.DeviceProfileExecution.ConnectingEvent>(this.OnConnecting);
            EventService.Unsubscribe<PIM.DeviceProfileExecution.SuccessfulEvent, PIM.DeviceProfileExecution.SuccessArgs>(this.OnWorkflowSuccess);
            EventService.Unsubscribe<PIM.DeviceProfileExecution.FailedEvent, PIM.DeviceProfileExecution.DeviceProfileFailureReason>(this.OnWorkflowFailure);
            EventService.Unsubscribe<PIM.DeviceProfileExecution.CanceledEvent>(this.OnWorkflowCanceled);
            EventService.Unsubscribe<DeviceBatteryStatusChangedEvent>(this.OnDeviceBatteryStatusChangedEvent);
        }

        /// <summary>
        /// callback for bluetooth state changed.
        /// </summary>
        /// <param name="isEnabled">Is bluetooth enabled.</param>
        public override void BluetoothStateChanged(bool isEnabled)
        {
            base.BluetoothStateChanged(isEnabled);

            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// callback for location state changed.
        /// </summary>
        /// <param name="isLocationEnabled">Is Location Enabled.</param>
        public override void LocationStateUpdated(bool isLocationEnabled)
        {
            base.LocationStateUpdated(isLocationEnabled);

            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// Gets a value indicating whether, the servers are unavailable.
        /// </summary>
        public override bool IsServerUnavailable
        {
            // Always false on this screen.
            get => false;
        }

        /// <summary>
        /// Change the buttons state due to a profile update.
        /// </summary>
        public void OnProfileUpdates()
        {
            // Passes profile id 0; OnProfileUpdate does not use the id.
            this.OnProfileUpdate(0);
        }

        /// <summary>
        /// Change the buttons state due to a profile update.
        /// </summary>
        /// <param name="profileId">Profile ID that has been updated.</param>
        public void OnProfileUpdate(int profileId)
        {
            Log.Info(LogEnum.HOME_UPDATE_HRT_DEV_BUTTON_STATE);
            this.HasSendTransmissionButton = this.pim.IsPatientInitiatedFollowupEnabled;

            // While an execution runs, the panel is left as it is. The connecting, success,
            // failure and cancel events refresh it.
            if (!this.pim.ExecutionInProgress)
            {
                this.RefreshTransmitterStatusPanel();
            }
        }

        /// <summary>
        /// Change the buttons state when the workflow is connecting.
        /// </summary>
        public void OnConnecting()
        {
            // The panel is refreshed only while the app is in the foreground. The counter reset
            // below runs either way.
            if (!Repository.Get<IConfiguration>().IsInBackground)
            {
                this.RefreshTransmitterStatusPanel();
                this.EvaluateWarningConditions();
            }

            // Not awaited, so this handler returns before the counter is saved and the system
            // check completes.
            TaskUtil.FireAndForget(() =>
            {
                Log.Debug(LogEnum.HOME_RESETING_LOGAPI_COUNTER, null, args: new object[] { Repository.Get<ISystemDAO>().SystemData.AppInsightsCounter });

                // The counter is zeroed and persisted before the system check runs.
                Repository.Get<ISystemDAO>().SystemData.AppInsightsCounter = 0;
                Repository.Get<ISystemDAO>().Save();
                ServiceUtil.Get<ISystemMonitor>().CheckSystem();
            });
        }

        /// <summary>
        /// Change the buttons state when the workflow is successful.
        /// </summary>
        /// <param name="successArgs">Additional information about the event.</param>
        public void OnWorkflowSuccess(PIM.DeviceProfileExecution.SuccessArgs successArgs)
        {
            // Screen locking, prevented in ConnectNow, stays off while another profile is still
            // due. It is re-allowed only once none remains.
            if (this.pim.RetrieveDueProfile(null) == null)
            {
                ServiceUtil.Get<IConfiguration>().AllowScreenLocking();
            }

            this.RefreshTransmitterStatusPanel();
        }

        /// <summary>
        /// Change the buttons state when the workflow failed.
        /// </summary>
        /// <param name="failureReason">Additional information about the event.</param>
        public void OnWorkflowFailure(PIM.DeviceProfileExecution.DeviceProfileFailureReason failureReason)
        {
            // A failure re-allows screen locking whether or not another profile is due.
            ServiceUtil.Get<IConfiguration>().AllowScreenLocking();

            this.RefreshTransmitterStatusPanel();
        }

        /// <summary>
        /// Change the buttons state when the workflow is canceled.
        /// </summary>
        public void OnWorkflowCanceled()
        {
            this.RefreshTransmitterStatusPanel();
        }

        /// <summary>
        /// Handle the device battery status changed event.
        /// </summary>
        public void OnDeviceBatteryStatusChangedEvent()
        {
            this.UpdateMyHeartDeviceImage();
        }

        /// <summary>
        /// Handle permission granted event.
        /// </summary>
        public void OnPermissionGranted(AppPermission permission)
        {
            // Before Android 12 only a location grant is re-read; from Android 12 on only a
            // Bluetooth grant. Any permission still re-evaluates the button below.
            if (!PermissionService.IsAndroid12OrGreater)
            {
                if (permission == AppPermission.LocationAlways)
                {
                    this.IsLocationServicesEnabled = this.ConfigurationService.IsLocationServicesEnabled;
                    this.RaisePropertyChanged(nameof(this.IsLocationServicesEnabled));
                }
            }
            else
            {
                if (permission == AppPermission.BluetoothScan)
                {
                    this.IsBluetoothPermissionGranted = this.ConfigurationService.IsBluetoothPermissionGranted;
                    this.RaisePropertyChanged(nameof(this.IsBluetoothPermissionGranted));
                }
            }

            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// Refreshes the UI to reflect transmitter status.
        /// </summary>
        private void RefreshTransmitterStatusPanel()
        {
            // Precedence: a running execution wins over an available retry, and a retry wins over
            // the nominal message.
            if (this.pim.ExecutionInProgress)
            {
                this.ShowWorkflowExecutionInProgress();
            }
            else if (this.pim.PatientRetryAvailable)
            {
                this.ShowRetryAvailable();
            }
            else
            {
                this.ShowNominal();
            }
        }

        /// <summary>
        /// Show the workflow is in progress.
        /// </summary>
        private void ShowWorkflowExecutionInProgress()
        {
            // The device check image source is left unchanged because the static image is hidden
            // while in progress.
            this.UpdateTransmissionStatusImage(true);

            this.PrimaryMessageText = "label.home_connecting";
            this.SecondaryMessageText = "label.home_in_prog";
            this.ConnectNowButtonText = "label.please_wait";
            this.ConnectNowButtonVisible = true;
            // Set directly because UpdateConnectNowButtonState leaves the button untouched while
            // an execution is in progress.
            this.ConnectNowButtonEnabled = false;
        }

        /// <summary>
        /// Show the workflow patient retry is available.
        /// </summary>
        private void ShowRetryAvailable()
        {
            this.DeviceCheckImageSource = deviceCheckIncompleteImageSource;
            this.UpdateTransmissionStatusImage(false);

            this.PrimaryMessageText = "label.device_check_incompl";
            this.SecondaryMessageText = "label.imd_mobile_not_conn";
            this.ConnectNowButtonText = "label.connect_now";
            this.ConnectNowButtonVisible = true;
            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// Handles the display of the nominal message depending on whether the device check is enabled.
        /// </summary>
        private void ShowNominal()
        {
            DateTimeOffset? lastsDeviceCheckDate = this.pim.MostRecentSuccessfulDeviceInteractionTimestamp;
            this.UpdateTransmissionStatusImage(false);

            // A success message needs a recorded timestamp. With none, the welcome text is shown
            // even when scheduled checks are enabled.
            if (this.pim.IsScheduledDeviceCheckEnabled && lastsDeviceCheckDate != null)
            {
                Log.Info(LogEnum.HOME_SUCCESS_CHECK_WITH_LAST_DEVICE_CHECK_DATE, null, args: new object[] { lastsDeviceCheckDate });
                this.DisplaySuccessMessageAndLastInteractionTimestamp();
            }
            else if (this.pim.IsScheduledFollowupEnabled && this.pim.IsFollowupScheduled && lastsDeviceCheckDate != null)
            {
                Log.Info(LogEnum.HOME_SUCCESS_FUP_WITH_LAST_DEVICE_CHECK_DATE, null, args: new object[] { lastsDeviceCheckDate });
                this.DisplaySuccessMessageAndLastInteractionTimestamp();
            }
            else
            {
                // Welcome state, reached when neither success branch applies, including when no
                // successful interaction exists yet.
                this.DeviceCheckImageSource = welcomeImageSource;
                this.PrimaryMessageText = "label.home_welcome";

                // Set the message based on Scheduled and Patient Initiated Enabled State
                if (this.pim.IsScheduledDeviceCheckEnabled)
                {
                    Log.Info(LogEnum.HOME_SCHED_TX_ENABLED);
                    this.SecondaryMessageText = "label.home_monitoring";
                }
                else if (this.pim.IsFollowupScheduled)
                {
                    // Only IsFollowupScheduled decides this branch; IsScheduledFollowupEnabled is
                    // not checked here.
                    Log.Info(LogEnum.HOME_SCHED_FUP_ENABLED);
                    this.SecondaryMessageText = "label.home_sched_txs";
                }
                else if (this.pim.IsPatientInitiatedFollowupEnabled)
                {
                    Log.Info(LogEnum.HOME_PAT_INIT_FUP_ENABLED);
                    this.SecondaryMessageText = "label.home_only_sendtx_on";
                }
                else
                {
                    Log.Info(LogEnum.HOME_SCHED_TX_FUP_PAT_TX_DISABLED);
                    this.SecondaryMessageText = "label.home_neutral";
                }
            }

            // The button is hidden in the nominal state. Its enabled flag is still recomputed
            // because that flag also drives the send transmission icon.
            this.ConnectNowButtonVisible = false;
            this.UpdateConnectNowButtonState();
        }

        /// <summary>
        /// Show device check success message.
        /// </summary>
        private void DisplaySuccessMessageAndLastInteractionTimestamp()
        {
            this.DeviceCheckImageSource = deviceCheckedSuccessfullyImageSource;
            this.PrimaryMessageText = "label.device_check_success";
            this.SecondaryMessageText = "label.device_check_last_time";
        }

        /// <summary>
        /// Updates the state of the connect now button based on bluetooth and location availability.
        /// </summary>
        private void UpdateConnectNowButtonState()
        {
            // While an execution runs, the button keeps the disabled state set by
            // ShowWorkflowExecutionInProgress.
            if (!this.pim.ExecutionInProgress)
            {
                // On Android 12 or later the Bluetooth permission takes the place of the location
                // requirement. OnPermissionGranted uses the same split.
                if (PermissionService.IsAndroid12OrGreater)
                {
                    this.ConnectNowButtonEnabled = this.IsBluetoothEnabled && this.IsBluetoothPermissionGranted;
                }
                else
                {
                    this.ConnectNowButtonEnabled = this.IsBluetoothEnabled && this.IsLocationServicesEnabled;
                }
            }
        }

        private void UpdateTransmissionStatusImage(bool inProgress)
        {
            // The static image and the animated ring are never visible at the same time.
            this.DeviceCheckImageVisible = !inProgress;
            this.InProgressRingVisible = inProgress;
            this.InProgressInnerVisible = inProgress;
            this.AnimateRing = inProgress;
        }

        private void UpdateMyHeartDeviceImage()
        {
            // The notice icon is shown while the device is at ERI; it is updated on battery status
            // events.
            this.MyHeartDeviceImageSource = DeviceService.DeviceAtERI ? myDeviceNoticeImageSource : myDeviceNormalImageSource;
        }

        /// <summary>
        /// Handles connect now button function.
        /// </summary>
        private void ConnectNow()
        {
            Log.Info(LogEnum.TX_STARTED);
            // Screen locking is prevented before the execution starts. OnWorkflowSuccess and
            // OnWorkflowFailure re-allow it.
            ServiceUtil.Get<IConfiguration>().PreventScreenLocking();
            this.pim.ExecuteDeviceProfile(this.pim.RetrieveDueProfile(null), null, true);
        }

        /// <summary>
        /// Handles Manual Transmission button function.
        /// </summary>
        private async void NavigateToManualTransmissionAsync()
        {
            // CanNavigate is cleared before the await and restored after it completes, so every
            // navigation button is disabled in between.
            CanNavigate = false;
            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "ManualTransmissionPage");
            CanNavigate = true;
        }

        /// <summary>
        /// Handles My Device button function.
        /// </summary>
        private async void NavigateToMyDevice()
        {
            CanNavigate = false;
            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "MyDevicePage");
            CanNavigate = true;
        }

        /// <summary>
        /// Handles History button function.
        /// </summary>
        private async void NavigateToHistory()
        {
            CanNavigate = false;
            Log.Info(LogEnum.TOTAL_MEMORY_BEFORE_COLLECTION, null, args: new object[] { GC.GetTotalMemory(false) });

            // This is a forced collection to try and bring memory use under control after the PDF has been displayed.
            GC.Collect(2, GCCollectionMode.Forced, false);

            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "HistoryPage");
            CanNavigate = true;
        }

        /// <summary>
        /// Handles Support button function.
        /// </summary>
        private async void NavigateToSupport()
        {
            CanNavigate = false;
            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "HelpPage");
            CanNavigate = true;
        }
    }
}
