/*
 * Backs the screen shown when setup finishes. It exposes localized title, tip and button texts for
 * binding, notifies bindings again when text is repopulated, and offers a Done command that leaves
 * for the home page.
 */
using System.Windows.Input;
using Cytebex.Services.Platform.Common.Extensions;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.Setup.SetupComplete
{
    public class SetupCompleteViewModel : BaseViewModel
    {
        public SetupCompleteViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // The command is built once here, so the getter-only property always returns the same
            // instance.
            DoneClicked = new DelegateCommand(NavigateToHome);
        }

        /// <summary>
        /// Each text property calls Localize on every read, so a value only changes on screen when
        /// bindings read it again.
        /// </summary>
        public string TitleText => "label.setup_complete".Localize();
        public string TipsText => "label.setup_tips".Localize();
        public string BluetoothTipText => "label.keep_ble_on".Localize();
        public string ConnectivityTipText => "label.stay_connected".Localize();
        public string BackgroundTipText => "label.keep_app_background".Localize();
        public string NotificationsTipText => "label.keep_notifications_on".Localize();
        public string DoneText => "label.done".Localize();

        public override bool ShouldShowWarnings => false;

        public ICommand DoneClicked { get; }

        public override void RepopulateText()
        {
            base.RepopulateText();

            // Raising a change for each text property makes bindings fetch freshly localized
            // strings, so any new text property must be added to this list.
            RaisePropertyChanged(nameof(TitleText));
            RaisePropertyChanged(nameof(TipsText));
            RaisePropertyChanged(nameof(BluetoothTipText));
            RaisePropertyChanged(nameof(ConnectivityTipText));
            RaisePropertyChanged(nameof(BackgroundTipText));
            RaisePropertyChanged(nameof(NotificationsTipText));
            RaisePropertyChanged(nameof(DoneText));
        }

        private void NavigateToHome()
        {
            UnsubscribeWhenInactive();

            // The leading slash makes this an absolute Prism URI, which resets the navigation
            // stack. The returned task is not awaited.
            NavigationHelper.TestableNavigateAsync(NavigationService, "/CytebexNavigationPage/HomePage");
        }
    }
}
