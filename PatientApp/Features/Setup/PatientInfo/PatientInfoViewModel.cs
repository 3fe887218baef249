/*
 * Drives the setup screen where a patient enters a date of birth and a device serial number, then
 * checks them with a remote validation. Digits are checked as the serial is typed, and the Next
 * command is enabled only when both values are set and the internet is available. Running Next
 * creates a ValidatePatient, awaits its Result, and then either navigates to the pairing or
 * delivery method page or shows error text. OnNavigatedTo reloads the stored date of birth and
 * serial. The validatePatient field keeps the current run so that OnNavigatedFrom can cancel it
 * when the user goes back.
 */
using PatientApp.Data;
using PatientApp.Features.Base;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Diagnostics;
using Cytebex.Services.Platform.Data;
using System.Text.RegularExpressions;
using System.Windows.Input;
using PatientApp.Utilities;
using PatientApp.Cloud;
using System.Threading.Tasks;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Web;
using Cytebex.Services;
using Cytebex.Services.IMD.Data;
using Prism.Logging;

namespace PatientApp.Features.Setup.PatientInfo
{
    public class PatientInfoViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the most recent validation run so that OnNavigatedFrom can cancel it. It is null
        /// until Next has run once.
        /// </summary>
        private ValidatePatient validatePatient;

        private string _techSupportContact;
        private DateTime _dateOfBirth;
        private string _serialNumber;
        private Boolean _incorrectDobORSerial;
        private string _errorMessageText = "msg.pat_not_found".Localize();
        private string _exceptionText = "msg.no_internet".Localize();
        private Boolean _shouldEnableNextButton;
        private string _AppVersion;
        private string _ApplicationId;

        public PatientInfoViewModel(INavigationService navigationService,
                                    IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {

            // Since some phones can have trouble navigating to the calendar fragment, begin at a "date of birth that works"
            DateTime todaysDate = DateTime.Now;
            // Starts the picker on January 1 of the year 65 years before the current one, instead
            // of the DateTime default.
            _dateOfBirth = new DateTime(todaysDate.Year - 65, 1, 1);

            _serialNumber = "";


            // The command's CanExecute is re-queried whenever DateOfBirth or SerialNumber raises a
            // change. It does not follow IsInternetAvailable.
            NextClicked = new DelegateCommand(async () =>
             {
                 await PerformPatientValidation();
             }, CanNavigateToNextPage)
                .ObservesProperty(() => DateOfBirth)
                .ObservesProperty(() => SerialNumber);

            // The null-conditional chain gives null if the phone DAO or its current data is
            // missing, and no version is shown.
            PatientAppVersion = Repository.Get<IPhoneDAO>()?
                                          .CurrentPhoneData?
                                          .AppVer
                                          .GetShortAppVersion();

            // Keeps the first 8 characters of the Azure id. If the DAO, its data or the id is
            // null, "---" is shown instead.
            ApplicationId = Repository.Get<IAzureDAO>()?
                                      .AzureData?
                                      .AzureId?
                                      .Substring(0, 8) ?? "---";
        }

        public string TitleText => "label.your_info".Localize();

        public string DateOfBirthText => "label.dob".Localize();

        public string DateOfBirthHintText => "label.dob".Localize();

        public string SerialNumberText => "label.device_sn".Localize();

        public string SerialNumberHintText => "label.device_sn".Localize();

        private string AppVerionText => "label.app_version".Localize();

        private string ApplicationIdText => "label.app_id".Localize();

        /// <summary>
        /// No code here ever assigns this property, so it stays null.
        /// </summary>
        public string TechSupportContactText
        {
            get { return _techSupportContact; }
            private set
            {
                SetProperty(ref _techSupportContact, value);
            }
        }

        public DateTime DateOfBirth
        {
            get { return _dateOfBirth; }
            set { SetProperty(ref _dateOfBirth, value); }
        }

        /// <summary>
        /// Rejected input is never stored, so the field keeps its last valid value. For example,
        /// typing "12a" after "12" leaves SerialNumber as "12" and shows the invalid-digits error.
        /// </summary>
        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                // The empty string passes the digit check, so clearing the field is accepted and
                // only disables Next through CanNavigateToNextPage.
                if (AreDigitsValid(value))
                {
                    SetProperty(ref _serialNumber, value);
                    IncorrectDobOrSerial = false;
                    ErrorMessageText = string.Empty;
                    // Kept in sync by hand because the button binding reads this flag, not the
                    // command's CanExecute.
                    ShouldEnableNextButton = CanNavigateToNextPage();
                    return;
                }

                IncorrectDobOrSerial = true;
                ErrorMessageText = "label.invalid_digits".Localize("Use 0-9");
                ShouldEnableNextButton = false;
            }
        }

        public bool IncorrectDobOrSerial
        {
            get { return _incorrectDobORSerial; }
            set { SetProperty(ref _incorrectDobORSerial, value); }
        }

        public string ErrorMessageText
        {
            get { return _errorMessageText; }
            set { SetProperty(ref _errorMessageText, value); }
        }

        public string ExceptionText
        {
            get { return _exceptionText; }
            set { SetProperty(ref _exceptionText, value); }
        }

        public bool ShouldEnableNextButton
        {
            get { return _shouldEnableNextButton; }
            set { SetProperty(ref _shouldEnableNextButton, value); }
        }

        public string PatientAppVersion
        {
            // The getter puts the localized label in front of the stored value, while the private
            // setter stores only the raw version.
            get => $"{AppVerionText} {_AppVersion}";
            private set => SetProperty(ref _AppVersion, value);
        }

        public ICommand NextClicked { get; }

        public ICommand BackClicked { get; }

        public string ApplicationId
        {
            // Built the same way as PatientAppVersion: the localized label, a space, then the
            // shortened id or "---".
            get => $"{ApplicationIdText} {_ApplicationId}";
            private set => SetProperty(ref _ApplicationId, value);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            InitializeFromDB();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            // Cancel a running validation when navigating back
            if (parameters.GetNavigationMode() == NavigationMode.Back)
            {
                // The navigation-back check means moving forward to a later page does not cancel
                // the run. The null check covers leaving before Next was ever clicked.
                validatePatient?.Cancel();
            }
        }

        /// <summary>
        /// Re-raises every label-bearing property so that bindings read the localized strings
        /// again. The two composed properties are included because their labels are localized too.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged(nameof(TitleText));
            RaisePropertyChanged(nameof(DateOfBirthText));
            RaisePropertyChanged(nameof(DateOfBirthHintText));
            RaisePropertyChanged(nameof(SerialNumberText));
            RaisePropertyChanged(nameof(SerialNumberHintText));
            RaisePropertyChanged(nameof(PatientAppVersion));
            RaisePropertyChanged(nameof(ApplicationId));
        }

        private void InitializeFromDB()
        {
            ISetupData setupData = Repository.Get<ISetupDAO>().SetupData;
            var deviceData = Repository.Get<IDeviceDAO>().DeviceData;

            // A stored default value means no date has been saved yet, so the 65-years-back
            // starting date is kept.
            if (setupData.DateOfBirth != default(DateTimeOffset))
            {
                Log.Debug(LogEnum.User);
                DateOfBirth = setupData.DateOfBirth.DateTime;
            }

            // Goes through the SerialNumber setter, so a stored serial is digit-checked and
            // recomputes the error and button state. A null serial becomes "", which passes the
            // check.
            SerialNumber = DeviceService.SerialNumber ?? "";
        }

        private bool AreDigitsValid(string serialNumber)
        {
            Match match = Regex.Match(serialNumber, @"^[0-9]*$");
            return match.Success;
        }

        public bool CanNavigateToNextPage()
        {
            // The date is compared with default(DateTimeOffset) through implicit conversion, and
            // the serial must have at least one digit.
            bool canNavigate = DateOfBirth != default(DateTimeOffset)
                               && SerialNumber.Length > 0
                               && IsInternetAvailable;
            return canNavigate;
        }

        private async Task PerformPatientValidation()
        {
            // IsInProgress stays true for the whole network call and the log-upload decision, and
            // is cleared before the result is shown.
            this.IsInProgress = true;

            var parameters = new Params(SerialNumber,
                                        DateOfBirth);

            this.validatePatient = new ValidatePatient();
            var result = await validatePatient.ExecuteAsync(parameters);

            // When the remote Azure config is missing, the null-coalescing default of true means
            // logs are still uploaded.
            if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.LogUploadPatientValidation ?? true)
            {
                // Send logs and purge if so enabled
                TaskUtil.FireAndForget<bool>(Repository.Get<ICloud>().UploadAndPurgeLogs);
            }

            PatientApplication.SharedInstance.LogEncryptionKeys();

            this.IsInProgress = false;

            EvaluateWarningConditions();

            // Falls back to "---" so the max-attempts messages always have a contact to format in.
            string techSupportContact = Repository.Get<IRemoteConfigDAO>()
                                                  .RemoteConfigData
                                                  .TechSupportContact ?? "---";

            // Results not listed here, such as ServerUnavailable, NetworkUnavailable and Canceled,
            // change nothing on screen apart from the progress flag.
            switch (result)
            {
                case Result.ProceedToPairing:
                    await this.NavigateToPairDevice();
                    break;
                case Result.ActivationCodeRequired:
                    await NavigateToDeliveryMethod();
                    break;
                case Result.MaxAttemptsExceeded:
                    IncorrectDobOrSerial = true;
                    ErrorMessageText = "msg.title.max_attempts".Localize() + "\n" +
                                       string.Format("msg.text.max_attempts".Localize(), techSupportContact);
                    break;
                // Unlike MaxAttemptsExceeded, this case does not set IncorrectDobOrSerial. It
                // reports the lockout through a dialog built from the same text.
                case Result.MaxAttemptsExceededLocked:
                    ErrorMessageText = string.Format("msg.text.max_attempts".Localize(), techSupportContact);
                    await SetupDialogFactory.ShowLockedOutMessageDialogAsync(this.PageDialogService, ErrorMessageText);
                    break;
                case Result.RecordNotFound:
                    IncorrectDobOrSerial = true;
                    ErrorMessageText = "msg.pat_not_found".Localize();
                    break;
                // Sets the error flag but leaves whatever ErrorMessageText was already showing.
                case Result.MerlinDotNetError:
                    IncorrectDobOrSerial = true;
                    break;
                case Result.InternalServerError:
                    IncorrectDobOrSerial = true;
                    ErrorMessageText = "msg.text.unknown_error".Localize();
                    break;
            }
        }

        async Task NavigateToDeliveryMethod()
        {
            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "DeliveryMethodPage");
        }

        async Task NavigateToPairDevice()
        {
            await NavigationHelper.TestableNavigateAsync(this.NavigationService, "PairDevicePage");
        }
    }
}
