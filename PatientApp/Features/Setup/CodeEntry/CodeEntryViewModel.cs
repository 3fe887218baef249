/*
 * Drives the activation-code entry screen. It shows where the code was sent, waits until the typed
 * code reaches the expected length, then runs the validation use case and turns its result into
 * navigation, error text or a dialog. The expected length comes from remote configuration and
 * defaults to 6. Delivery text is filled in Initialize from navigation parameters, and validation
 * starts from the ActivationCode setter's change callback. Setup data in the repository is shared
 * with the use case, which may clear the flag behind NewCodeButtonEnabled.
 */
using System;
using System.Windows.Input;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PatientApp.Data;
using PatientApp.Data.Enums;
using Xamarin.Forms;

namespace PatientApp.Features.Setup.CodeEntry
{
    public class CodeEntryViewModel : BaseViewModel
    {
        #region Properties
        private bool _incorrectActivationCode;
        private string _activationCodeErrorText;
        private string _deliveryMessageText;
        private string _activationCode;
        private int _activationCodeLength;
        private string _ApplicationId;
        public FormattedString FormattedStringForAC;

        public string TitleText => "label.enter_ac".Localize();
        public string ActivationCodeHintText => "label.enter_ac".Localize();
        public string NewCodeText => "msg.text.same_code_ac_fail".Localize();
        private string ApplicationIdText => "label.app_id".Localize();


        public bool IncorrectActivationCode
        {
            get => _incorrectActivationCode;
            set => SetProperty(ref _incorrectActivationCode, value);
        }

        public string ActivationCodeErrorText
        {
            get => _activationCodeErrorText;
            set => SetProperty(ref _activationCodeErrorText, value);
        }

        public string DeliveryMessageText
        {
            get => _deliveryMessageText;
            set => SetProperty(ref _deliveryMessageText, value);
        }

        public string ActivationCode
        {
            get => _activationCode;
            set => SetProperty(ref _activationCode, value, ActivationCodeChanged);
        }

        public int ActivationCodeLength
        {
            get => _activationCodeLength;
            set => SetProperty(ref _activationCodeLength, value);
        }

        /// <summary>
        /// Read from setup data on each access, so the view only sees a change when
        /// NewCodeButtonEnabled is raised, as the max-attempts branch does.
        /// </summary>
        public bool NewCodeButtonEnabled => Repository.Get<ISetupDAO>().SetupData.AcRequestsRemain;

        public ICommand ActivationCodeChangedCommand { get; }

        public ICommand NewCodeClicked { get; }

        public string ApplicationId
        {
            // Shows the localized label, a space, then the stored id; the label is localized again
            // on every read.
            get => ApplicationIdText + " " + _ApplicationId;
            private set => SetProperty(ref _ApplicationId, value);
        }

        #endregion

        public CodeEntryViewModel(INavigationService navigationService, 
            IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            _activationCodeErrorText = "";
            _deliveryMessageText = "";

            var remoteConfigData = Repository.Get<PatientApp.Data.IRemoteConfigDAO>().RemoteConfigData;
            // A missing configured length falls back to 6.
            _activationCodeLength = remoteConfigData.ActivationCodeLength ?? 6;

            FormattedStringForAC = new FormattedString();

            var maxCodeLength = remoteConfigData.ActivationCodeLength;
            _activationCodeLength = maxCodeLength ?? 6;

            // Keeps only the first eight characters of the id; if the DAO, its data or the id is
            // null, "---" is shown instead.
            ApplicationId = Repository.Get<IAzureDAO>()?.AzureData?.AzureId?.Substring(0, 8) ?? "---";
        }

        /// <summary>
        /// Raising these makes bindings re-read them. The computed labels are localized again, but
        /// DeliveryMessageText and ActivationCodeErrorText are stored already formatted and keep
        /// the text they were built with.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();

            RaisePropertyChanged(nameof(TitleText));
            RaisePropertyChanged(nameof(DeliveryMessageText));
            RaisePropertyChanged(nameof(ActivationCodeHintText));
            RaisePropertyChanged(nameof(ActivationCodeErrorText));
            RaisePropertyChanged(nameof(NewCodeText));
            RaisePropertyChanged(nameof(ApplicationId));
        }

        public override void Initialize(INavigationParameters parameters)
        {
            if(parameters != null)
            {
                Log.Debug(LogEnum.FeatureCodeEntry, parameters.ToString());
            }
            Log.Debug(LogEnum.FeatureCodeEntry, Repository.Get<ISetupDAO>().SetupData.ToString());
            base.Initialize(parameters);

            // Both the delivery type and its value must be present, or the message stays empty and
            // an error is logged. A delivery type without a case below also leaves the message
            // unchanged.
            if (parameters != null &&
                parameters.TryGetValue("deliveryType", out DeliveryMethodType deliveryType) &&
                parameters.TryGetValue("deliveryTypeValue", out string deliveryMethodValue))
            {
                switch (deliveryType)
                {
                    case DeliveryMethodType.PrimaryPhone:
                        DeliveryMessageText = String.Format("label.ac_texted".Localize(), deliveryMethodValue);
                        break;
                    case DeliveryMethodType.Email:
                        DeliveryMessageText = String.Format("label.ac_emailed".Localize(), deliveryMethodValue);
                        break;
                    // The Code case ignores the delivery value.
                    case DeliveryMethodType.Code:
                        DeliveryMessageText = "label.ac_not_sent".Localize();
                        break;
                }
            }
            else
            {
                Log.Error(LogEnum.FeatureCodeEntry);
            }
        }


        private void ActivationCodeChanged()
        {
            // Validation fires only on an exact length match. With a length of 6, typing the sixth
            // character starts it, while a null code compares as null and never matches.
            if (ActivationCode?.Length == ActivationCodeLength)
            {
                Log.Debug(LogEnum.FeatureCodeEntry, "***");
                
                ValidateActivationCode(ActivationCode);
            }  
        }

        /// <summary>
        /// Async void, so no caller observes exceptions escaping here; each call creates its own
        /// use case instance.
        /// </summary>
        private async void ValidateActivationCode(string activationCode)
        {
            IsInProgress = true;
            var parameters = new Params(activationCode);
            var validate = new ValidateActivationCode();
            var result = await validate.ExecuteAsync(parameters);


            // Log upload runs when the platform config enables it or when the Azure config is
            // missing, and it is not awaited.
            var uploadEnabled = Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.LogUploadPatientValidation ?? true;
            if (uploadEnabled)
            {
                TaskUtil.FireAndForget(
                    Repository.Get<PatientApp.Cloud.ICloud>().UploadAndPurgeLogs);
            }

            // Progress is cleared before the result is handled, so the dialog and navigation below
            // run with the busy state off.
            IsInProgress = false;
            EvaluateWarningConditions();

            switch (result)
            {
                case Result.ProceedToPairing:
                    Log.Verify(LogEnum.FeatureCodeEntry);
                    await NavigateToPairDevice();
                    break;
                case Result.InvalidActivationCode:
                    Log.Verify(LogEnum.FeatureCodeEntry);
                    IncorrectActivationCode = true;
                    ActivationCodeErrorText =
                        String.Format("msg.invalid_AC_tryagain".Localize());
                    break;
                case Result.NewCodeRequired:
                    Log.Verify(LogEnum.FeatureCodeEntry);
                    IncorrectActivationCode = true;
                    await SetupDialogFactory.ShowInvalidActivationCodeDialogAsync(PageDialogService);
                    // Raises the expected length for the next attempt, e.g. from 6 to 7, so
                    // validation waits for one more character.
                    ActivationCodeLength++;
                    break;
                case Result.MaxAttemptsExceeded:
                    Log.Verify(LogEnum.FeatureCodeEntry);
                    // The use case also sets this on lockout; raising NewCodeButtonEnabled makes
                    // the view re-read the flag, which is now false.
                    Repository.Get<ISetupDAO>().SetupData.AcRequestsRemain = false;
                    RaisePropertyChanged(nameof(NewCodeButtonEnabled));
                    IncorrectActivationCode = true;
                    string supportPhone = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.TechSupportContact ?? "---";
                    ActivationCodeErrorText = String.Format("msg.max_attempts_callRC".Localize(), supportPhone);
                    break;
                case Result.InternalServerError:
                    IncorrectActivationCode = true;
                    ActivationCodeErrorText = String.Format("msg.text.unknown_error".Localize());
                    break;
                case Result.MerlinDotNetError:
                    Log.Verify(LogEnum.FeatureCodeEntry);
                    IncorrectActivationCode = true;
                    ActivationCodeErrorText = String.Format("msg.invalid_AC_tryagain".Localize());
                    break;
                // These results change nothing on screen beyond clearing the progress state above.
                case Result.NetworkUnavailable:
                    break;
                case Result.ServerUnavailable:
                    break;
                case Result.Canceled:
                    break;
                // Any result value without a case here throws from the async void method.
                default:
                    throw new NotImplementedException($"Unhandled validate patient result: {result}");
            }
        }

        private async System.Threading.Tasks.Task NavigateToPairDevice()
        {
            await NavigationHelper.TestableNavigateAsync(NavigationService, "PairDevicePage");
        }
    }
}
