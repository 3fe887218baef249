/*
 * Drives the device pairing screen. The constructor builds the application id label from Azure
 * data, and the pair-now command subscribes to the pairing events, then starts a new
 * PairingStateMachine that talks back only through those events. The success handler and the
 * failure handler each unsubscribe, clear PairingInProgress and cancel the keep-in-foreground
 * notification that OnBackgrounded shows while pairing runs. Failure also resets the screen and
 * shows a dialog chosen by the reason, and for some reasons it navigates back to patient info.
 */
using Prism.Commands;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Navigation;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;
using PatientApp.Utilities;
using Prism.Services;

namespace PatientApp.Features.Setup.PairDevice
{
    public class PairDeviceViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced by a new instance on every pair-now click and not reused after a run ends.
        /// </summary>
        PairingStateMachine pairingStateMachine;

        public PairDeviceViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            PairNowClicked = new DelegateCommand(PairDevice);
            // If the repository lookup, AzureData or AzureId is null, the chain yields null and
            // ApplicationId falls back to "---". A non-null AzureId must have at least 8
            // characters, or Substring throws here.
            var azureData = Repository.Get<IAzureDAO>()?.AzureData;
            ApplicationId = azureData?.AzureId?.Substring(0, 8) ?? "---";
        }

        private string _titleText = "label.ble_pairing".Localize();
        public string TitleText
        {
            get => _titleText;
            set => SetProperty(ref _titleText, value);
        }

        public string PairingInfoText => "label.ble_pairing_text1".Localize();
        public string PairNowText => "label.pair_now".Localize();
        private string ApplicationIdText => "label.app_id".Localize();

        private bool _pairNowVisible = true;
        public bool PairNowVisible
        {
            get => _pairNowVisible;
            set => SetProperty(ref _pairNowVisible, value);
        }

        /// <summary>
        /// Computed from the base class's condition flags, so it has no setter, and a binding only
        /// sees a change when EvaluateWarningConditions raises it.
        /// </summary>
        public bool PairNowEnabled => IsBluetoothEnabled && IsLocationServicesEnabled && IsInternetAvailable;

        private bool _passCodeVisible;
        public bool PassCodeVisible
        {
            get => _passCodeVisible;
            set => SetProperty(ref _passCodeVisible, value);
        }

        private string _passcodeKey;
        public string PasscodeKey
        {
            get => _passcodeKey;
            set => SetProperty(ref _passcodeKey, value);
        }

        public ICommand PairNowClicked { get; }

        /// <summary>
        /// Volatile so that OnBackgrounded reads the latest value written by the pairing handlers
        /// without taking a lock; it raises no property change.
        /// </summary>
        private volatile bool _pairingInProgress = false;
        public bool PairingInProgress
        {
            get => _pairingInProgress;
            set => _pairingInProgress = value;
        }

        private string _ApplicationId;
        public string ApplicationId 
        {
            // The getter prepends the localized label to the stored value, for example the label,
            // a space and "---" when there was no Azure id.
            get { return ApplicationIdText + " " + _ApplicationId; }
            private set => SetProperty(ref _ApplicationId, value);
        }

        public override void OnBackgrounded()
        {
            base.OnBackgrounded();

            /* If pairing in progress and User backgrounds the App, show notification to 
             * inform user that app needs to be kept in foreground to finish pairing     */

            if (PairingInProgress)
            {
                NotificationFactory.ShowNotification(NotificationFactory.KeepAppInForeground, null, true, false);
            }
        }

        public override void RepopulateText()
        {
            base.RepopulateText();

            // Raises change notifications so bindings re-read every displayed property, including
            // the computed localized ones that hold no backing field.
            RaisePropertyChanged("TitleText");
            RaisePropertyChanged("PairingInfoText");
            RaisePropertyChanged("PairNowText");
            RaisePropertyChanged("PairNowEnabled");
            RaisePropertyChanged("PasscodeKey");
            RaisePropertyChanged("PassCodeVisible");
            RaisePropertyChanged("ApplicationId");
        }

        protected override void EvaluateWarningConditions()
        {
            // Raised before the base runs, because PairNowEnabled depends on the same Bluetooth,
            // location and internet flags.
            RaisePropertyChanged("PairNowEnabled");

            base.EvaluateWarningConditions();
        }

        #region Handle Pairing Events

        public void HandleEnterPasskeyEvent(string passkey)
        {
            Log.Verify(LogEnum.PRM_ENTER_PASSKEY, null, nameof(HandleEnterPasskeyEvent));

            PassCodeVisible = true;
            // The localized string is used as a format string, with the passkey put into its
            // placeholder.
            PasscodeKey = string.Format("label.enter_code".Localize(), passkey);
        }

        public void HandlePasskeyEnteredEvent()
        {
            Log.Info(LogEnum.PRM_PASSKEY_ENTERED, null, nameof(HandlePasskeyEnteredEvent));

            PassCodeVisible = false;
            TitleText = "label.ble_pairing".Localize();
        }

        /// <summary>
        /// Async void because it is an event subscriber, so exceptions from the dialogs or
        /// navigation are not returned to the event source.
        /// </summary>
        public async void HandlePairingFailedEvent(PairingFailureReason failureReason)
        {
            Log.Info(LogEnum.PRM_PAIRING_FAILED, null, nameof(HandlePairingFailedEvent));

            // Unsubscribing first stops any further event from this run reaching the page while
            // dialogs are awaited.
            UnsubscribeFromPairingEvents();

            NotificationFactory.CancelNotification(NotificationFactory.KeepAppInForeground);

            PairingInProgress = false;

            PassCodeVisible = false;
            TitleText = "label.ble_pairing".Localize();
            // Shows the pair-now button again so the user can retry, since PairDevice hid it.
            PairNowVisible = true;

            switch (failureReason)
            {
                case PairingFailureReason.InvalidIMDCredential:
                    // ConfigureAwait(true) resumes on the captured context, so
                    // UnsubscribeWhenInactive and navigation start from the same context as the
                    // handler.
                    await SetupDialogFactory.ShowPairingInvalidCredentialDialogAsync(PageDialogService).ConfigureAwait(true);
                    UnsubscribeWhenInactive();
                    await NavigationHelper.TestableNavigateAsync(NavigationService, "/CytebexNavigationPage/GettingStartedPage/PatientInfoPage").ConfigureAwait(false);
                    break;

                // Both connection reasons share one dialog and stay on this page for a retry.
                case PairingFailureReason.ConnectionError:
                case PairingFailureReason.ConnectionInterrupted:
                    await SetupDialogFactory.ShowPairingConnectionProblemDialogAsync(PageDialogService).ConfigureAwait(false);
                    break;

                case PairingFailureReason.ModelReconciliation:
                    await SetupDialogFactory.ShowPairingModelMismatchDialogAsync(PageDialogService).ConfigureAwait(true);
                    UnsubscribeWhenInactive();
                    await NavigationHelper.TestableNavigateAsync(NavigationService, "/CytebexNavigationPage/GettingStartedPage/PatientInfoPage").ConfigureAwait(false);
                    break;

                case PairingFailureReason.ServiceApp:
                    await SetupDialogFactory.ShowServiceAppDialogAsync(PageDialogService).ConfigureAwait(false);
                    break;

                // Only the UI reset above runs for this reason, and no dialog is shown.
                case PairingFailureReason.Compatibility:
                    // Currently No message defined for Compatibility Failure
                    break;

                // Covers every reason not listed above, such as timeouts or passkey errors.
                default:
                    await SetupDialogFactory.ShowPairingUnsuccessfulDialogAsync(PageDialogService).ConfigureAwait(false);
                    break;
            }
        }

        public void HandlePairingSuccessfulEvent()
        {
            Log.Info(LogEnum.PRM_PAIRING_SUCCESSFUL, null, nameof(HandlePairingSuccessfulEvent));

            UnsubscribeFromPairingEvents();

            PairingInProgress = false;

            NotificationFactory.CancelNotification(NotificationFactory.KeepAppInForeground);

            // The returned task is not awaited, so the handler returns before navigation finishes.
            NavigationHelper.TestableNavigateAsync(NavigationService, "SetupCompletePage");
        }

        #endregion

        #region Internal

        private void PairDevice()
        {
            // The pairing state machine will interact with the page using events
            SubscribeToPairingEvents();

            // Hidden so the command cannot start a second state machine while one is running. Only
            // the failure handler shows it again.
            PairNowVisible = false;

            pairingStateMachine = new PairingStateMachine();
            // Set before Execute so that backgrounding during the run shows the notification.
            PairingInProgress = true;
            pairingStateMachine.Execute(null);
        }

        private void SubscribeToPairingEvents()
        {
            EventService.Subscribe<EnterPasskeyEvent, string>(HandleEnterPasskeyEvent);
            EventService.Subscribe<PasskeyEnteredEvent>(HandlePasskeyEnteredEvent);
            EventService.Subscribe<PairingFailedEvent, PairingFailureReason>(HandlePairingFailedEvent);
            EventService.Subscribe<PairingSuccessfulEvent>(HandlePairingSuccessfulEvent);
        }

        /// <summary>
        /// Each Unsubscribe mirrors a Subscribe call, with the same event type, payload type and
        /// handler, so that the same subscription is removed.
        /// </summary>
        private void UnsubscribeFromPairingEvents()
        {
            EventService.Unsubscribe<EnterPasskeyEvent, string>(HandleEnterPasskeyEvent);
            EventService.Unsubscribe<PasskeyEnteredEvent>(HandlePasskeyEnteredEvent);
            EventService.Unsubscribe<PairingFailedEvent, PairingFailureReason>(HandlePairingFailedEvent);
            EventService.Unsubscribe<PairingSuccessfulEvent>(HandlePairingSuccessfulEvent);
        }

        #endregion
    }
}
