/*
 * View model for a screen that tells the user to send a transmission by hand. It exposes localized
 * labels and a command that navigates on to the transmitting page with a flag asking it to start
 * execution. While events are subscribed, a workflow-in-progress event sends navigation back to
 * the root page instead.
 */
using System;
using System.Windows.Input;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.PIM.DeviceProfileExecution;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.ManualTransmission
{
    public class ManualTransmissionViewModel : BaseNavigationViewModel
    {
        /// <inheritdoc />
        public ManualTransmissionViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            this.SendCommand = new DelegateCommand(() => this.StartTransmitting());
        }

        /// <summary>
        /// Each label is localized again on every read, so raising a change notification is enough
        /// for bindings to show the current language.
        /// </summary>
        public string MessageText => StringExtensions.Localize("label.send_tx_as_instructed");

        public string EmergencyNoticeText => StringExtensions.Localize("label.not_for_emergency");

        public string SendButtonText => StringExtensions.Localize("label.send");

        public ICommand SendCommand { get; }

        /// <inheritdoc />
        public override void RepopulateText()
        {
            base.RepopulateText();
            this.RaisePropertyChanged(nameof(this.MessageText));
            this.RaisePropertyChanged(nameof(this.EmergencyNoticeText));
            this.RaisePropertyChanged(nameof(this.SendButtonText));
        }

        /// <inheritdoc />
        protected override void SubscribeToEvents()
        {
            base.SubscribeToEvents();
            // Passing false for keeping the subscriber alive makes Prism hold only a weak
            // reference to the handler; the handler runs on the UI thread, where navigation has to
            // happen.
            this.EventService.Subscribe<WorkflowExecutionInProgressEvent>(this.OnWorkflowExecutionInProgressEvent, ThreadOption.UIThread, false);
        }

        /// <inheritdoc />
        protected override void UnsubscribeFromEvents()
        {
            base.UnsubscribeFromEvents();
            this.EventService.Unsubscribe<WorkflowExecutionInProgressEvent>(this.OnWorkflowExecutionInProgressEvent);
        }

        public void OnWorkflowExecutionInProgressEvent()
        {
            // Only an InvalidOperationException from the navigation call is caught and logged; any
            // other exception reaches the event publisher.
            Log.Info(LogEnum.LogInfoType, null, nameof(this.OnWorkflowExecutionInProgressEvent));
            try
            {
                NavigationHelper.TestableGoBackToRootAsync.Invoke(this.NavigationService);
            }
            catch (System.InvalidOperationException e)
            {
                Log.Error(LogEnum.CatchErrorType, e, nameof(this.OnWorkflowExecutionInProgressEvent));
            }
        }

        private void StartTransmitting()
        {
            Log.Debug(LogEnum.LogDebugType, null, nameof(this.StartTransmitting));
            // In Prism, the "../" prefix removes this page before pushing TransmittingPage, so
            // going back skips this screen.
            NavigationHelper.TestableNavigateAsyncWithParams.Invoke(
                this.NavigationService,
                "../TransmittingPage",
                new NavigationParameters { { "StartExecution", true } },
                null,
                false);
        }
    }
}
