/*
 * Backs the modal shown when the patient notifier has sounded, supplying localized texts plus Call
 * Now and OK commands. Call Now only opens the phone dialer for the clinic number from the
 * profile. OK acknowledges the notifier in a background task and navigates back without waiting
 * for that task. The acknowledgement records a history entry, clears and saves the stored
 * triggered flag, cancels the delivered local notification and sends the entry to the cloud.
 */
using System;
using System.Windows.Input;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Features.History;
using PatientApp.Features.Shared;
using PatientApp.PIM;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace PatientApp.Features.PatientNotifier
{
    /// <summary>
    /// Patient Notifier modal
    /// </summary>
    public class PatientNotifierViewModel : BaseViewModel
    {
        /// <summary>
        /// Constructor for the PatientNotifierViewModel.
        /// </summary>
        /// <param name="navigationService"></param>
        public PatientNotifierViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            CallNowCommand = new DelegateCommand(CallNow);
            OkCommand = new DelegateCommand(Ok);
            // Evaluated once at construction, so the Call Now option stays as first decided; it
            // needs phone capability, a number of at least 10 characters and IsCytebexPhone false,
            // so a missing number ("---", 3 characters) turns it off.
            IsPhoneCallCapable = ConfigurationService.IsPhoneCallCapable && ClinicPhoneNumber != null && ClinicPhoneNumber.Length >= 10 && !ConfigurationService.IsCytebexPhone;
        }

        public string AttentionNeededText => "label.pn_title".Localize();
        public string NotifierSoundedText => "label.pn_desc_general".Localize();
        /// <summary>
        /// The number lookup falls back to "---" rather than null, so the length check picks the
        /// no-number text, e.g. "---" has length 3 &lt; 10.
        /// </summary>
        public string CallClinicText => (ClinicPhoneNumber == null || ClinicPhoneNumber.Length < 10) ? "label.pn_call_clinic_nonum".Localize() : "label.pn_call_clinic".Localize(ClinicPhoneNumber);
        public string CallNowButtonText  => "label.call_now".Localize();
        public string OkButtonText => "label.ok".Localize();
        public ICommand CallNowCommand { get; }
        public ICommand OkCommand { get; }
        public bool IsPhoneCallCapable { get; }

        public override void RepopulateText()
        {
            // Raising these lets bindings re-read the localized strings after the language
            // changes.
            base.RepopulateText();
            RaisePropertyChanged(nameof(AttentionNeededText));
            RaisePropertyChanged(nameof(NotifierSoundedText));
            RaisePropertyChanged(nameof(CallClinicText));
            RaisePropertyChanged(nameof(CallNowButtonText));
            RaisePropertyChanged(nameof(OkButtonText));
        }

        /// <summary>
        /// Returns the clinic phone number if it exists. Else returns "---".
        /// </summary>
        private string ClinicPhoneNumber => ServiceUtil.Get<IPIM>().SystemProfile?.ClinicInformation?.ContactPhone?.ToString() ?? "---";

        /// <summary>
        /// Calls the clinic. Only opens the call action screen.
        /// </summary>
        private void CallNow()
        {
            // Read once so the dial check and the URI use the same value.
            var phoneNumber = ClinicPhoneNumber;
            Log.Info(LogEnum.PatientAction, "CallNow", ClinicPhoneNumber);

            // Extra insurance
            if (phoneNumber?.Length >= 8)
            {
                // A tel: URI hands the number to the device dialer; the patient still has to place
                // the call.
                Device.OpenUri(new Uri($"tel:{phoneNumber}"));
            }
        }

        /// <summary>
        /// Ok button pressed. Takes the patient back to the dashboard.
        /// </summary>
        private void Ok()
        {
            Log.Info(LogEnum.PatientNotifierOk, "Ok");
            // This only schedules the work, so the modal closes while acknowledgement may still be
            // running.
            AcknowledgePatientNotifier();
            NavigationHelper.TestableGoBackAsync(NavigationService);
        }

        /// <summary>
        /// Clears the patient notifier. Logs the history entry, then resets flag,
        /// cancels the local notification and sends the entry to the cloud.
        /// </summary>
        private void AcknowledgePatientNotifier()
        {
            TaskUtil.FireAndForget(
                () =>
                {
                    // Added first because this same entry is what gets sent to the cloud below.
                    var historyEntry = Repository.Get<IHistoryDAO>().Add(NotificationActions.AcknowledgePatientNotifier, DateTimeOffset.UtcNow, HistoryStatus.Successful);
                    var appDAO = Repository.Get<IAppDAO>();
                    // Clearing and saving the flag records that the patient has acknowledged the
                    // notifier.
                    appDAO.AppData.PatientNotifierTriggered = false;
                    appDAO.Save();
                    // Removes the pending notifier notification so it no longer shows after
                    // acknowledgement.
                    NotificationFactory.CancelNotification(NotificationFactory.PatientNotifierDelivered);

                    ((ICloudIoTHub)ServiceUtil.Get<ICloud>()).EnqueueAndSend(new HistoryTransmission { HistoryEntry = (HistoryEntry)historyEntry }, null);
                    Log.Info(LogEnum.Navigation, "AcknowledgePatientNotifier");
                });
        }
    }
}
