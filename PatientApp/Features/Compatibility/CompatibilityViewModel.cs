/*
 * Backs the compatibility notice screen, reading its title, description, state and redisplay
 * interval from the remote configuration whenever a property is read. Arriving cancels any pending
 * redisplay notification. Closing stores a redisplay date Interval days ahead, schedules the
 * notification for it, then goes back. A configuration update with an empty state closes the
 * screen; any other state refreshes the text.
 */
using System;
using System.Windows.Input;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Common.Extensions;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.Compatibility
{
    public class CompatibilityViewModel: BaseViewModel
    {   
        /// <summary>
        /// Re-read from the repository on every access, so bindings see the latest remote config
        /// after a property change is raised; it may be null.
        /// </summary>
        private CompatibilityUtil compatibility => Repository.Get<IRemoteConfigDAO>().RemoteConfigData.Compatibility;

        public string CompatibilityTitle => compatibility?.Title;

        public string CompatibilityDescription => compatibility?.Description;

        public string CloseButtonText => "label.close".Localize();

        /// <summary>
        /// Hidden only when the state is block in any letter case; a null config or state leaves
        /// the close button visible.
        /// </summary>
        public bool CloseVisible => !compatibility?.State?.Equals("block",StringComparison.InvariantCultureIgnoreCase) ?? true;

        public CompatibilityViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            CloseClicked = new DelegateCommand(NavigateAway);
        }

        public ICommand CloseClicked { get; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            NotificationFactory.CancelNotification(NotificationFactory.CompatibilityWarningRedisplay);
            base.OnNavigatedTo(parameters);
        }

        private void NavigateAway()
        {
            if(compatibility?.Interval != null)
            {
                var appDAO = Repository.Get<IAppDAO>();
                // Example: an Interval of 7 stores the current time plus seven days, then
                // schedules the notification for that local clock time.
                var newTime = DateTimeOffset.Now.AddDays(compatibility.Interval);
                appDAO.AppData.CompatibilityRedisplayDate = newTime;
                appDAO.Save();
                NotificationFactory.ShowNotification(NotificationFactory.CompatibilityWarningRedisplay, newTime.DateTime, force: true, isReschedule: false);
            }            
            // Runs even when no redisplay was scheduled.
            NavigationHelper.TestableGoBackAsync(NavigationService);
        }

        protected override void CompatibilityUpated(string state)
        {
            Log.Info(LogEnum.UI, $"{state}");
            // A null or empty state closes the screen through NavigateAway, which also reschedules
            // the notice when a config is present.
            if (string.IsNullOrEmpty(state))
            {
                NavigateAway();
                return;
            }
            
            RepopulateText();
        }

        /// <summary>
        /// Overridden with no body, so the base implementation is not called on this screen.
        /// </summary>
        public override void BluetoothStateChanged(bool isEnabled)
        {
        }

        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged("CompatibilityTitle");
            RaisePropertyChanged("CompatibilityDescription");
            RaisePropertyChanged("CloseVisible");
            RaisePropertyChanged("CloseButtonText");
        }

        /// <summary>
        /// Left empty, so connectivity changes are ignored here and the base handler does not run.
        /// </summary>
        protected override void OnConnectivityStatusChanged(object sender, Cytebex.Services.Platform.Configuration.ConnectivityStatusChangedEventArgs args)
        {
        }
    }
}
