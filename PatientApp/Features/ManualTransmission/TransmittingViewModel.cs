/*
 * Drives a manual transmission screen that shows progress in two stages: reading from the device
 * on the left, then sending to the cloud on the right. On navigation it checks Bluetooth, the
 * nearby-devices permission, location services and the upload queue, then starts the run through
 * the PIM service. It passes itself in as the progress listener. The listener callbacks are moved
 * onto the main thread and advance the screen: connected, data read, then success or failure. Each
 * stage stops its dots animation and sets result icons, messages and buttons. Two cancellation
 * token sources stop the background loops that cycle the dot images, and their cancelled state
 * also records whether the left stage has finished.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Input;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Shared.Utils;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.Data;
using PatientApp.Cloud;
using PatientApp.Data;
using PatientApp.PIM;
using PatientApp.PIM.DeviceProfileExecution;
using PatientApp.Features.Base;
using PatientApp.PIM.Profiles;
using PatientApp.Utilities;
using Prism.Navigation;
using Prism.Services;
using Prism.Commands;

namespace PatientApp.Features.ManualTransmission
{
    /// <summary>
    /// Screen view model that also acts as the workflow progress listener, so a running
    /// transmission reports back to this instance.
    /// </summary>
    public class TransmittingViewModel : BaseNavigationViewModel, IWorkflowProgressUpdates
    {
        /// <summary>
        /// Navigation parameter key; the run starts only when this key holds the boolean true.
        /// </summary>
        public const string StartExecutionParameter = "StartExecution";
        public const string ResultImageSuccess = "sending_transmission_successful.svg";
        public const string ResultImageFailed = "sending_transmission_failure.svg";
        public const string SendingDotsInactive = "sending_dots_inactive.svg";
        public const string SendingDotsError = "sending_dots_error.svg";
        public const string SendingDotsSuccess = "sending_dots_success.svg";
        public const string SendingDotsErrorIcon = "sending_icon_error.svg";
        public const string SendingDotsSuccessIcon = "sending_icon_success.svg";
        /// <summary>
        /// Animation frames, cycled in order every 350 ms by the dots loops; the loops wrap their
        /// index after 3, so they assume exactly four entries.
        /// </summary>
        private readonly string[] sendingDotsFileList = new[] { "sending_dots_0.svg", "sending_dots_1.svg", "sending_dots_2.svg", "sending_dots_3.svg" };

        /// <summary>
        /// Stops the left (device read) animation loop. Once cancelled, it also marks the left
        /// stage as finished for OnWorkflowFailed and ManualTransmissionComplete.
        /// </summary>
        private CancellationTokenSource leftAnimationCancellationTokenSource;
        /// <summary>
        /// Stops the right (upload) animation loop; AnimateRightDots reads this field on every
        /// pass, so it must be assigned before that loop starts.
        /// </summary>
        private CancellationTokenSource rightAnimationCancellationTokenSource;
        private IPIM pimService;
        /// <summary>
        /// Set by StartManualTransmission and never cleared here; it only keeps OnNavigatedTo from
        /// starting another run, while TryAgain calls StartManualTransmission directly.
        /// </summary>
        private bool executionInProgress;
        /// <summary>
        /// Remembers whether the last successful read ended with a failed upload, which makes
        /// TryAgain retry only the upload instead of a full transmission.
        /// </summary>
        private bool uploadFailed;

        public TransmittingViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            TryAgainCommand = new DelegateCommand(TryAgain);
            CancelCommand = new DelegateCommand(Cancel);
            FinishCommand = new DelegateCommand(Finished);
            // The PIM service is resolved once here and used later, from a background task, to
            // load the profile and execute it.
            pimService = ServiceUtil.Get<IPIM>();
        }

        public override string TitleText => "label.send_transmission".Localize();

        private string _statusText = "label.sending".Localize();
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        private string _primaryMessageText;
        public string PrimaryMessageText
        {
            get => _primaryMessageText;
            set => SetProperty(ref _primaryMessageText, value);
        }

        private string _tipText;
        public string TipText
        {
            get => _tipText;
            set => SetProperty(ref _tipText, value);
        }

        public string TryAgainButtonText => "label.try_again".Localize();
        public string CancelButtonText => "label.cancel".Localize();

        private string _finishText = "label.finish".Localize();
        public string FinishButtonText
        {
            get => _finishText;
            set => SetProperty(ref _finishText, value);
        }

        private string _leftSendingResultImage;
        public string LeftSendingResultImage
        {
            get => _leftSendingResultImage;
            set => SetProperty(ref _leftSendingResultImage, value);
        }

        private string _leftSendingDotsImage = SendingDotsInactive;
        public string LeftSendingDotsImage
        {
            get => _leftSendingDotsImage;
            set => SetProperty(ref _leftSendingDotsImage, value);
        }

        private string _rightSendingResultImage;
        public string RightSendingResultImage
        {
            get => _rightSendingResultImage;
            set => SetProperty(ref _rightSendingResultImage, value);
        }

        private string _rightSendingDotsImage = SendingDotsInactive;
        public string RightSendingDotsImage
        {
            get => _rightSendingDotsImage;
            set => SetProperty(ref _rightSendingDotsImage, value);
        }

        private string _resultImageSource;
        public string ResultImageSource
        {
            get => _resultImageSource;
            set => SetProperty(ref _resultImageSource, value);
        }

        /// <summary>
        /// Reads the remote configuration on every access and falls back to "---" when no support
        /// contact is set, so the formatted tip messages never receive null.
        /// </summary>
        public string TechSupportNumber
        {
            get
            {
                var techContactNumber = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.TechSupportContact;
                return techContactNumber ?? "---";
            }
        }

        public override bool HasBackButton => false;

        /// <summary>
        /// The left and right result icons start visible; StartManualTransmission hides them when a
        /// run begins.
        /// </summary>
        private bool _leftSendingResultVisible = true;
        public bool LeftSendingResultVisible
        {
            get => _leftSendingResultVisible;
            set => SetProperty(ref _leftSendingResultVisible, value);
        }

        private bool _rightSendingResultVisible = true;
        public bool RightSendingResultVisible
        {
            get => _rightSendingResultVisible;
            set => SetProperty(ref _rightSendingResultVisible, value);
        }

        private bool _statusLabelVisible;
        public bool StatusLabelVisible
        {
            get => _statusLabelVisible;
            set => SetProperty(ref _statusLabelVisible, value);
        }

        private bool _resultImageVisible;
        public bool ResultImageVisible
        {
            get => _resultImageVisible;
            set => SetProperty(ref _resultImageVisible, value);
        }

        private bool _primaryMessageLabelVisible;
        public bool PrimaryMessageLabelVisible
        {
            get => _primaryMessageLabelVisible;
            set => SetProperty(ref _primaryMessageLabelVisible, value);
        }

        private bool _tryAgainButtonVisible;
        public bool TryAgainButtonVisible
        {
            get => _tryAgainButtonVisible;
            set => SetProperty(ref _tryAgainButtonVisible, value);
        }

        private bool _tryAgainButtonEnabled;
        public bool TryAgainButtonEnabled
        {
            get => _tryAgainButtonEnabled;
            set => SetProperty(ref _tryAgainButtonEnabled, value);
        }

        private bool _cancelButtonVisible;
        public bool CancelButtonVisible
        {
            get => _cancelButtonVisible;
            set => SetProperty(ref _cancelButtonVisible, value);
        }

        private bool _finishButtonVisible;
        public bool FinishButtonVisible
        {
            get => _finishButtonVisible;
            set => SetProperty(ref _finishButtonVisible, value);
        }

        private int _leftSendingDotsRotation;
        public int LeftSendingDotsRotation
        {
            get => _leftSendingDotsRotation;
            set => SetProperty(ref _leftSendingDotsRotation, value);
        }

        private int _rightSendingDotsRotation;
        public int RightSendingDotsRotation
        {
            get => _rightSendingDotsRotation;
            set => SetProperty(ref _rightSendingDotsRotation, value);
        }

        private bool _transmissionSuccessful;
        public bool TransmissionSuccessful
        {
            get => _transmissionSuccessful;
            set => SetProperty(ref _transmissionSuccessful, value);
        }

        public ICommand TryAgainCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand FinishCommand { get; }

        /// <summary>
        /// Re-checks the retry button each time the page appears, because Bluetooth or location may
        /// have changed while it was hidden.
        /// </summary>
        public override void OnAppearing()
        {
            base.OnAppearing();
            EvaluateTryAgainButtonState();
        }

        /// <summary>
        /// Only the first failing check sets an error state, in this order: Bluetooth off,
        /// nearby-devices permission missing on Android 12 or later, location services off, upload
        /// queue full. Only when all pass and StartExecution is true does a run begin, so a missing
        /// or non-boolean parameter only runs the checks.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            var startExecution = false;
            if (parameters != null && parameters[StartExecutionParameter] is bool start)
            {
                startExecution = start;
            }
            if (!DeviceService.BluetoothEnabled)
            {
                // Passing false selects the Bluetooth-off message with an empty tip.
                ShowConnectionProblemState(false);
                Log.Verify(LogEnum.BluetoothDisabledVerify);
            }
            else if (@ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && !IsBluetoothPermissionGranted)
            {
                // Passing true selects the permission title and a tip that includes the support
                // number.
                ShowNearbyDevicesConnectionProblemState(true);
                Log.Verify(LogEnum.NearbyDevicesDisabledVerify);
            }
            else if (!IsLocationServicesEnabled)
            {
                // Passing true here selects the location services message, although Bluetooth is
                // on.
                ShowConnectionProblemState(true);
                Log.Verify(LogEnum.LocationServicesDisabledVerify);
            }
            else if (MaxQueueDepthReached())
            {
                ShowQueueDepthLimitReachedState();
                Log.Verify(LogEnum.QueueDepthLimitReachedVerify);
            }
            else if (!executionInProgress && startExecution)
            {
                StartManualTransmission();
            }
        }

        /// <summary>
        /// Raises change notifications so bound labels pick up text localized in the new language;
        /// the backing fields keep whatever was already localized into them.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(PrimaryMessageText));
            RaisePropertyChanged(nameof(TipText));
            RaisePropertyChanged(nameof(TryAgainButtonText));
            RaisePropertyChanged(nameof(CancelButtonText));
            RaisePropertyChanged(nameof(FinishButtonText));
        }

        protected override void SubscribeToEvents()
        {
            base.SubscribeToEvents();
            // Subscribing to the in-progress event here is undone in ExecuteUserInitiated once a
            // run starts, and restored in ManualTransmissionComplete.
            EventService.Subscribe<BluetoothStateChangedEvent, bool>(OnBluetoothStateChanged);
            EventService.Subscribe<WorkflowExecutionInProgressEvent>(OnWorkflowExecutionInProgressEvent);
        }

        protected override void UnsubscribeFromEvents()
        {
            base.UnsubscribeFromEvents();
            EventService.Unsubscribe<BluetoothStateChangedEvent, bool>(OnBluetoothStateChanged);
            EventService.Unsubscribe<WorkflowExecutionInProgressEvent>(OnWorkflowExecutionInProgressEvent);
        }

        /// <summary>
        /// Location changes can enable or disable the retry button while an error state is shown.
        /// </summary>
        public override void LocationStateUpdated(bool isLocationEnabled)
        {
            base.LocationStateUpdated(isLocationEnabled);
            EvaluateTryAgainButtonState();
        }

        protected override void OnConnectivityStatusChanged(object sender, ConnectivityStatusChangedEventArgs args)
        {
            base.OnConnectivityStatusChanged(sender, args);
        }

        /// <summary>
        /// The four listener callbacks below may be raised from the workflow's background task.
        /// Each one moves its work to the main thread before it touches bound properties.
        /// </summary>
        public void OnConnected()
        {
            MainThreadUtil.RunOnMain(OnConnectedEvent);
        }

        public void OnDataRead()
        {
            MainThreadUtil.RunOnMain(OnDataReadEvent);
        }

        public void OnSuccess(SuccessArgs successArgs)
        {
            MainThreadUtil.RunOnMain(() => OnWorkflowSuccess(successArgs));
        }

        public void OnFailure(DeviceProfileFailureReason failureReason)
        {
            MainThreadUtil.RunOnMain(() => OnWorkflowFailed(failureReason));
        }

        /// <summary>
        /// Raised when another workflow execution is in progress; the page returns to the root, and
        /// a navigation failure is only logged.
        /// </summary>
        public void OnWorkflowExecutionInProgressEvent()
        {
            Log.Info(LogEnum.SubscribedExecutionEventsCommand);
            try
            {
                NavigationHelper.TestableGoBackToRootAsync(NavigationService);
            }
            catch (InvalidOperationException ex)
            {
                Log.Error(LogEnum.TransmitViewModelNavigationError, ex);
            }
        }

        /// <summary>
        /// Device connected: the status text changes to reading, and Cancel is hidden, so the user
        /// can no longer cancel from this screen.
        /// </summary>
        public void OnConnectedEvent()
        {
            Log.Info(LogEnum.DeviceConnected);
            StatusText = "label.reading".Localize();
            CancelButtonVisible = false;

            // Setting 0 first guarantees the next assignment of 180 raises a change notification,
            // because SetProperty raises only when the value differs.
            if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                LeftSendingDotsRotation = 0;
                LeftSendingDotsRotation = 180;
            }
            else { LeftSendingDotsRotation = 0; }
        }

        /// <summary>
        /// Data read from the device completes the left stage as successful and starts the right
        /// upload animation.
        /// </summary>
        public void OnDataReadEvent()
        {
            Log.Info(LogEnum.DeviceDataRead);
            DeviceInteractionComplete(true);
        }

        public void OnWorkflowSuccess(SuccessArgs successArgs)
        {
            Log.Info(LogEnum.ExecutionSuccessEvent);
            // A successful workflow may still carry a failed upload, which
            // ManualTransmissionComplete shows as an error on the right stage.
            ManualTransmissionComplete(true, successArgs.UploadFailed);
        }

        public void OnWorkflowFailed(DeviceProfileFailureReason failureReason)
        {
            Log.Info(LogEnum.ExecutionFailEvent, failureReason);
            // If the left animation is still running, the failure happened before the data was
            // read, so the left stage is marked failed. If it was already cancelled, the read had
            // succeeded and its success icon stays.
            if (leftAnimationCancellationTokenSource?.IsCancellationRequested != true)
            {
                DeviceInteractionComplete(false);
            }
            // After the call above, the left token is cancelled, so ManualTransmissionComplete
            // does not overwrite the left failure with success.
            ManualTransmissionComplete(false, false, failureReason);
        }

        public void OnBluetoothStateChanged(bool isEnabled)
        {
            EvaluateTryAgainButtonState();
        }

        /// <summary>
        /// Error layout for a connection problem before any run: left stage in error, right stage
        /// inactive and hidden, retry visible but disabled until EvaluateTryAgainButtonState
        /// enables it.
        /// </summary>
        private void ShowConnectionProblemState(bool isBluetoothEnabled)
        {
            LeftSendingDotsImage = SendingDotsError;
            LeftSendingResultImage = SendingDotsErrorIcon;
            LeftSendingResultVisible = true;
            RightSendingDotsImage = SendingDotsInactive;
            RightSendingResultVisible = false;
            StatusLabelVisible = false;
            ResultImageSource = ResultImageFailed;
            PrimaryMessageLabelVisible = true;
            PrimaryMessageText = isBluetoothEnabled ? "msg.android_loc_srvc_title".Localize() : "msg.no_ble".Localize();
            TipText = isBluetoothEnabled ? string.Format("msg.android_loc_srvc_text".Localize(), TechSupportNumber) : string.Empty;
            TryAgainButtonEnabled = false;
            TryAgainButtonVisible = true;
            CancelButtonVisible = true;
            FinishButtonVisible = false;
        }

        /// <summary>
        /// Both stages are shown in error and retry is hidden, so the user can only cancel; this
        /// state is chosen when the queued upload count reaches the configured maximum.
        /// </summary>
        private void ShowQueueDepthLimitReachedState()
        {
            LeftSendingDotsImage = SendingDotsError;
            LeftSendingResultImage = SendingDotsErrorIcon;
            LeftSendingResultVisible = true;
            RightSendingDotsImage = SendingDotsError;
            RightSendingResultImage = SendingDotsErrorIcon;
            RightSendingResultVisible = true;
            StatusLabelVisible = false;
            ResultImageSource = ResultImageFailed;
            PrimaryMessageLabelVisible = true;
            PrimaryMessageText = "msg.queue_depth_title".Localize();
            TipText = string.Format("msg.queue_depth_text".Localize(), TechSupportNumber);
            TryAgainButtonVisible = false;
            CancelButtonVisible = true;
            FinishButtonVisible = false;
        }

        /// <summary>
        /// Resets the screen to the searching layout and starts the left animation before the
        /// workflow runs, so callbacks always find a left token to cancel.
        /// </summary>
        private void StartManualTransmission()
        {
            Log.Info(LogEnum.CommandManualTransmitExecution);
            executionInProgress = true;
            leftAnimationCancellationTokenSource = AnimateDots(true);
            RightSendingDotsImage = SendingDotsInactive;
            // The left dots rotation is set per text direction; 0 then 180 forces a change
            // notification as described in OnConnectedEvent.
            if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                LeftSendingDotsRotation = 0;
            }
            else
            {
                LeftSendingDotsRotation = 0;
                LeftSendingDotsRotation = 180;
            }
            StatusText = "label.searching".Localize();
            TipText = "label.keep_mobile_nearby".Localize();
            LeftSendingResultVisible = false;
            RightSendingResultVisible = false;
            StatusLabelVisible = true;
            ResultImageVisible = false;
            PrimaryMessageLabelVisible = false;
            CancelButtonVisible = true;
            TryAgainButtonVisible = false;
            FinishButtonVisible = false;
            // Runs last, after the layout is set, because the workflow callbacks may arrive soon
            // after it starts.
            ExecuteUserInitiated();
        }

        /// <summary>
        /// The work runs off the main thread, and the screen is kept awake until
        /// ManualTransmissionComplete or Cancel allows locking again.
        /// </summary>
        private void ExecuteUserInitiated()
        {
            TaskUtil.FireAndForget(() =>
            {
                ConfigurationService.PreventScreenLocking();
                var deviceProfile = pimService.GetProfile<DeviceProfile>(ProfileType.PatientInitiatedFollowUp);
                // This instance is passed as the progress listener. The in-progress event handler
                // is removed only when execution really started, so a refused start still lets
                // this screen react to an already running workflow.
                var started = pimService.ExecuteDeviceProfile(deviceProfile, null, true, this);
                if (started)
                {
                    EventService.Unsubscribe<WorkflowExecutionInProgressEvent>(OnWorkflowExecutionInProgressEvent);
                }
            });
        }

        /// <summary>
        /// Ends the left stage: it cancels the left loop, sets success or error frames and icons,
        /// and on success starts the right loop with a fresh token. Cancelling first keeps a queued
        /// frame update from replacing the final image.
        /// </summary>
        private void DeviceInteractionComplete(bool successful)
        {
            Log.Info(LogEnum.DeviceDataReceived);
            StatusText = "label.sending".Localize();
            TipText = string.Empty;
            // The loop checks the token before each frame update, so a frame already queued on the
            // main thread is dropped once this runs.
            leftAnimationCancellationTokenSource?.Cancel();
            LeftSendingDotsImage = successful ? SendingDotsSuccess : SendingDotsError;
            LeftSendingResultImage = successful ? SendingDotsSuccessIcon : SendingDotsErrorIcon;
            LeftSendingResultVisible = true;

            if (successful)
            {
                if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
                {
                    RightSendingDotsRotation = 0;
                    RightSendingDotsRotation = 180;
                }
                else
                {
                    RightSendingDotsRotation = 0;
                }
                // A new source is needed each time, because ManualTransmissionComplete cancels the
                // previous one and a cancelled source cannot be reset.
                rightAnimationCancellationTokenSource = new CancellationTokenSource();
                AnimateRightDots();
            }
        }

        /// <summary>
        /// Final state for a run or an upload retry. The failure reason defaults to Canceled, which
        /// is only logged when successful is true.
        /// </summary>
        private void ManualTransmissionComplete(bool successful, bool uploadFailed = false, DeviceProfileFailureReason failureReason = DeviceProfileFailureReason.Canceled)
        {
            Log.Info(LogEnum.ManualTransmissionCompleteEvent, successful, failureReason);
            // Restores the subscription removed when execution started.
            EventService.Subscribe<WorkflowExecutionInProgressEvent>(OnWorkflowExecutionInProgressEvent);

            // When no data-read callback came first, the left token is still live, so success is
            // applied here. For example, OnWorkflowFailed has already cancelled it, so this step
            // is skipped there.
            if (leftAnimationCancellationTokenSource?.IsCancellationRequested != true)
            {
                DeviceInteractionComplete(true);
            }

            // Both loops are stopped before the result icons are set, so no queued animation frame
            // overwrites them.
            leftAnimationCancellationTokenSource?.Cancel();
            rightAnimationCancellationTokenSource?.Cancel();

            // Stored so TryAgain can choose between retrying the upload and running a new
            // transmission.
            this.uploadFailed = uploadFailed;

            if (successful)
            {
                CancelButtonVisible = false;
                TryAgainButtonVisible = false;
                TryAgainButtonEnabled = false;
                if (uploadFailed)
                {
                    RightSendingResultVisible = true;
                    RightSendingDotsImage = SendingDotsError;
                    RightSendingResultImage = SendingDotsErrorIcon;
                    ResultImageSource = ResultImageFailed;
                    var connectivityStatus = ConfigurationService.GetConnectivityStatus();
                    // Connected or None produce the generic send error; any other connectivity
                    // status produces the no-internet message.
                    if (connectivityStatus == ConnectivityStatus.Connected || connectivityStatus == ConnectivityStatus.None)
                    {
                        PrimaryMessageText = "label.send_error".Localize();
                    }
                    else
                    {
                        PrimaryMessageText = "msg.no_internet".Localize();
                    }
                    TipText = "msg.inline_no_internet_tip".Localize();
                    FinishButtonText = "label.ok".Localize();
                    FinishButtonVisible = true;
                    TransmissionSuccessful = false;
                }
                else
                {
                    ResultImageSource = ResultImageSuccess;
                    TransmissionSuccessful = true;
                    RightSendingDotsImage = SendingDotsSuccess;
                    RightSendingResultVisible = true;
                    RightSendingResultImage = SendingDotsSuccessIcon;
                    TipText = string.Empty;
                    FinishButtonText = "label.finish".Localize();
                    FinishButtonVisible = true;
                    PrimaryMessageText = "label.transmission_complete".Localize();
                }
            }
            else
            {
                RightSendingResultVisible = false;
                ResultImageSource = ResultImageFailed;
                TransmissionSuccessful = false;
                TipText = string.Empty;
                TryAgainButtonVisible = true;
                CancelButtonVisible = true;
                FinishButtonVisible = false;
                // Checked in order: Bluetooth off or reported as not enabled, location off before
                // Android 12, missing nearby-devices permission on Android 12 or later. Only the
                // last case, a plain read error, leaves the retry button enabled.
                if (!DeviceService.BluetoothEnabled || failureReason == DeviceProfileFailureReason.BluetoothNotEnabled)
                {
                    PrimaryMessageText = "msg.no_ble".Localize();
                    TryAgainButtonEnabled = false;
                }
                else if (!@ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && !IsLocationServicesEnabled)
                {
                    PrimaryMessageText = "msg.android_loc_srvc_title".Localize();
                    TryAgainButtonEnabled = false;
                }
                else if (@ServiceUtil.Get<IPermissions>().IsAndroid12OrGreater && !IsBluetoothPermissionGranted)
                {
                    PrimaryMessageText = "msg.title.nearby_device_permission_req".Localize();
                    TryAgainButtonEnabled = false;
                }
                else
                {
                    PrimaryMessageText = "label.read_error".Localize();
                    TryAgainButtonEnabled = true;
                }
            }

            // Every outcome ends with the status label hidden, the result image and message shown,
            // and screen locking allowed again, which pairs with PreventScreenLocking in
            // ExecuteUserInitiated.
            StatusLabelVisible = false;
            ResultImageVisible = true;
            PrimaryMessageLabelVisible = true;
            ConfigurationService.AllowScreenLocking();
        }

        /// <summary>
        /// After a failed upload, only the pending uploads are retried: the left stage is marked
        /// done again and the right animation restarts. Otherwise a full new transmission starts.
        /// </summary>
        private void TryAgain()
        {
            Log.Info(LogEnum.ActionTryAgain);
            if (uploadFailed)
            {
                Log.Info(LogEnum.ResendingLogs);
                StatusLabelVisible = true;
                ResultImageVisible = false;
                RightSendingResultVisible = false;
                TryAgainButtonVisible = false;
                FinishButtonVisible = false;
                PrimaryMessageLabelVisible = false;
                DeviceInteractionComplete(true);
                // The upload retry runs off the main thread; its result is moved back to the main
                // thread because ManualTransmissionComplete updates bound properties.
                TaskUtil.FireAndForget(() =>
                {
                    var sent = @ServiceUtil.Get<ICloud>().RetryPendingSessionRecordUploads();
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (sent)
                        {
                            ManualTransmissionComplete(true);
                        }
                        else
                        {
                            // A retry that sends nothing ends in the same upload-failed state, so
                            // the user can try again.
                            ManualTransmissionComplete(true, true);
                        }
                    });
                });
            }
            else
            {
                StartManualTransmission();
            }
        }

        /// <summary>
        /// Allows screen locking itself, since no completion call follows. It publishes a cancel
        /// event for listeners elsewhere and returns to the root.
        /// </summary>
        private void Cancel()
        {
            Log.Info(LogEnum.ActionCancel);
            ConfigurationService.AllowScreenLocking();
            EventService.Publish<CancelEvent>();
            NavigationHelper.TestableGoBackToRootAsync(NavigationService);
        }

        /// <summary>
        /// No screen-lock call is needed here, because Finish is shown only after
        /// ManualTransmissionComplete has already allowed locking.
        /// </summary>
        private void Finished()
        {
            Log.Info(LogEnum.ActionFinish);
            NavigationHelper.TestableGoBackToRootAsync(NavigationService);
        }

        /// <summary>
        /// Starts a background loop that cycles the four frames on one side and returns the token
        /// that stops it. The caller stores the token, since it is the only way to stop the loop.
        /// </summary>
        private CancellationTokenSource AnimateDots(bool isLeft)
        {
            var token = new CancellationTokenSource();
            TaskUtil.FireAndForget(() =>
            {
                var i = 0;
                while (!token.IsCancellationRequested)
                {
                    // Each frame is posted to the main thread, and the token is checked again
                    // there, because cancellation can happen between posting and running.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (!token.IsCancellationRequested)
                        {
                            if (isLeft)
                            {
                                LeftSendingDotsImage = sendingDotsFileList[i];
                            }
                            else
                            {
                                RightSendingDotsImage = sendingDotsFileList[i];
                            }
                        }
                    });
                    // Wraps the index through 0, 1, 2, 3 and back to 0, one step every 350 ms.
                    i = ((i + 1) > 3) ? 0 : i + 1;
                    Thread.Sleep(350);
                }
            });
            return token;
        }

        /// <summary>
        /// Same frame cycle as AnimateDots for the right side only, but it reads
        /// rightAnimationCancellationTokenSource on every pass, so that field must be set before
        /// the call, as DeviceInteractionComplete does.
        /// </summary>
        private void AnimateRightDots()
        {
            TaskUtil.FireAndForget(() =>
            {
                var i = 0;
                while (!rightAnimationCancellationTokenSource.IsCancellationRequested)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        if (!rightAnimationCancellationTokenSource.IsCancellationRequested)
                        {
                            RightSendingDotsImage = sendingDotsFileList[i];
                        }
                    });
                    i = ((i + 1) > 3) ? 0 : i + 1;
                    Thread.Sleep(350);
                }
            });
        }

        /// <summary>
        /// Compares the cloud queue count with the remote configured maximum using &gt;=, so with a
        /// maximum of 5 and 5 sessions queued, the limit counts as reached.
        /// </summary>
        private bool MaxQueueDepthReached()
        {
            var sessionQueueDepth = @ServiceUtil.Get<ICloud>().GetQueueDepthCount();
            return sessionQueueDepth >= Repository.Get<IRemoteConfigDAO>().RemoteConfigData.MaxQueueDepth;
        }

        /// <summary>
        /// Same layout as ShowConnectionProblemState, but with the nearby-devices permission title
        /// and tip when Bluetooth is on.
        /// </summary>
        private void ShowNearbyDevicesConnectionProblemState(bool isBluetoothEnabled)
        {
            LeftSendingDotsImage = SendingDotsError;
            LeftSendingResultImage = SendingDotsErrorIcon;
            LeftSendingResultVisible = true;
            RightSendingDotsImage = SendingDotsInactive;
            RightSendingResultVisible = false;
            StatusLabelVisible = false;
            ResultImageSource = ResultImageFailed;
            PrimaryMessageLabelVisible = true;
            PrimaryMessageText = isBluetoothEnabled ? "msg.title.nearby_device_permission_req".Localize() : "msg.no_ble".Localize();
            TipText = isBluetoothEnabled ? string.Format("msg.text.nearby_device_permission_req".Localize(), TechSupportNumber) : string.Empty;
            TryAgainButtonEnabled = false;
            TryAgainButtonVisible = true;
            CancelButtonVisible = true;
            FinishButtonVisible = false;
        }

        /// <summary>
        /// Changes the button only while it is visible, and enables it when Bluetooth and location
        /// services are both on; the nearby-devices permission is not checked here.
        /// </summary>
        private void EvaluateTryAgainButtonState()
        {
            if (TryAgainButtonVisible)
            {
                TryAgainButtonEnabled = DeviceService.BluetoothEnabled && IsLocationServicesEnabled;
            }
        }
    }
}
