/*
 * View model for the first setup screen, offering localized labels, a setup-enabled flag and two
 * commands that navigate to the patient info page or the tutorial page. Bluetooth permissions are
 * requested on every navigation to the screen and on every return to the foreground. The flag is
 * refreshed whenever the base class evaluates warning conditions. When the screen appears, the
 * launch-to-first-screen time is logged if that timer is running.
 */
using System.Windows.Input;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.Shared.Utils;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Essentials;
using static Cytebex.Services.Platform.Logging.Log;
using static PatientApp.Utilities.NavigationHelper;

namespace PatientApp.Features.Setup.GettingStarted
{
    public class GettingStartedViewModel : BaseViewModel
    {
        public GettingStartedViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(
            navigationService, pageDialogService)
        {
            SetUpNowClicked = new DelegateCommand(NavigateToPatientInfo);
            TutorialClicked = new DelegateCommand(NavigateToTutorial);
        }

        public string TitleText => "label.start_setup".Localize();
        public string SetupTimeText => "label.start_setup_text1".Localize();
        public string SetUpNowText => "label.setup_now".Localize();
        public string TutorialText => "label.view_demo".Localize();

        public ICommand SetUpNowClicked { get; }
        public ICommand TutorialClicked { get; }

        /// <summary>
        /// On Android 12 or later, setup needs internet plus Bluetooth permission; earlier versions
        /// need internet plus location services. The value is computed on every read, so bindings
        /// only see a change when EvaluateWarningConditions raises its notification.
        /// </summary>
        public bool IsSetupEnabled => PermissionService.IsAndroid12OrGreater
            ? IsInternetAvailable && IsBluetoothPermissionGranted
            : IsInternetAvailable && IsLocationServicesEnabled;

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            RequestPermissionsForBluetooth();
        }

        public override void OnForegrounded()
        {
            base.OnForegrounded();

            // Asks again on return from the background, rather than relying only on the request
            // made when the screen was navigated to.
            RequestPermissionsForBluetooth();
        }

        public override void OnAppearing()
        {
            base.OnAppearing();
            
            // The check means that a later appearance, after the timer has been stopped, logs
            // nothing.
            if (TimerUtil.IsTimerRunning("LaunchToFirstScreen"))
            {
                Info(LogEnum.TimeToFirstScreen, TimerUtil.StopTimer("LaunchToFirstScreen").TotalMilliseconds);
            }
        }

        /// <summary>
        /// Each label getter calls Localize on every read, so raising these notifications makes
        /// bindings fetch the text again in the current language.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();

            RaisePropertyChanged(nameof(TitleText));
            RaisePropertyChanged(nameof(SetupTimeText));
            RaisePropertyChanged(nameof(SetUpNowText));
            RaisePropertyChanged(nameof(TutorialText));
        }

        protected override void EvaluateWarningConditions()
        {
            RaisePropertyChanged(nameof(IsSetupEnabled));

            base.EvaluateWarningConditions();
        }

        private void NavigateToPatientInfo()
        {
            TestableNavigateAsync(NavigationService, "PatientInfoPage");
        }

        private void NavigateToTutorial()
        {
            TestableNavigateAsync(NavigationService, "TutorialPage");
        }
    }
}
