/*
 * Drives the setup screen where the user chooses how to receive an activation code: by email, by
 * text message, or by going straight to entering a code they already have. Initialize reads the
 * stored setup data to fill the two delivery labels and to flag which channels are available. Each
 * of the three commands sets SelectedDeliveryMethodType and then runs one shared request path.
 * That path either goes directly to code entry, or sends a request through RequestActivationCode
 * and turns its Result into navigation, a log entry or an error banner. The latest request object
 * is kept so that leaving the page backwards can cancel it.
 */
using PatientApp.Data;
using PatientApp.Data.Enums;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using PatientApp.Cloud;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PatientApp.Features.Setup.DeliveryMethod
{
	public class DeliveryMethodViewModel : BaseViewModel
	{
		// Private variables
		private RequestActivationCode requestActivationCode;
		private string _deliveryMethod1Text;
		private string _deliveryMethod2Text;
		private bool _errorMessageEncountered;
		/// <summary>
		/// Localized once at construction, and replaced only when a request ends in
		/// InternalServerError.
		/// </summary>
		private string _errorMessageText = StringExtensions.Localize("msg.text.unknown_error");
		private string _ApplicationId = null;

		public DeliveryMethodViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
			: base(navigationService, pageDialogService)
		{
			// The three commands differ only in the delivery type they set before the shared
			// RequestActivationCode method runs.
			DeliverByEmailCommand = new Prism.Commands.DelegateCommand(async () => { await DeliverByEmail(); });
			DeliverByTextCommand = new Prism.Commands.DelegateCommand(async () => { await DeliverByText(); });
			AlreadyHaveCodeCommand = new Prism.Commands.DelegateCommand(async () => { await EnterCode(); });

			//Properties
			// This prints the preview of AzureId
			ApplicationId = Repository.Get<IAzureDAO>()?.AzureData?.AzureId?.Substring(0, 8) ?? "---";
		 }

        // Properties
		public string TitleText => "label.ac_code_del".Localize();
		public string ActivationCodeNeededText => "label.ac_code_del_text1".Localize();
		/// <summary>
		/// Only read through the ApplicationId getter, which joins this label and the stored
		/// preview with a space.
		/// </summary>
		private string ApplicationIdText => "label.app_id".Localize(); // add AzureId on the end of 'Application ID:'

		public string DeliveryMethod1Text { get => _deliveryMethod1Text; private set => SetProperty(ref _deliveryMethod1Text, value); }
		public string DeliveryMethod2Text { get => _deliveryMethod2Text; private set => SetProperty(ref _deliveryMethod2Text, value); }
		public string DeliveryMethod3Text => "label.ac_del_option_none".Localize();
		public bool ErrorMessageEncountered { get => _errorMessageEncountered; set => SetProperty(ref _errorMessageEncountered, value); }
		public string ErrorMessageText { get => _errorMessageText; set => SetProperty(ref _errorMessageText, value); }
		public bool EmailAvailable { get; private set; }
		public bool TextAvailable { get; private set; }

		public DeliveryMethodType SelectedDeliveryMethodType { get; set; }


		// Commands
		public ICommand DeliverByEmailCommand { get; }
		public ICommand DeliverByTextCommand { get; }
		public ICommand AlreadyHaveCodeCommand { get; }


		// This prints the preview of AzureId
		public string ApplicationId { get => ApplicationIdText + " " +  _ApplicationId; private set => SetProperty(ref _ApplicationId, value); }

		// Overriden methods
		public override void Initialize(INavigationParameters parameters)
		{
			base.Initialize(parameters);

			var setupData = Repository.Get<ISetupDAO>().SetupData;

			DeliveryMethod1Text = string.Format(setupData.DeliveryEmail);
			DeliveryMethod2Text = string.Format(setupData.DeliverySms);

			// "NOT_SET" marks a channel with no stored value; for example, a DeliverySms of
			// "NOT_SET" makes TextAvailable false while the label still shows that raw text.
			EmailAvailable = setupData.DeliveryEmail != "NOT_SET";
			TextAvailable = setupData.DeliverySms != "NOT_SET";

			// These two are plain auto-properties that do not go through SetProperty, so the
			// change must be raised by hand for bindings to update.
			RaisePropertyChanged(nameof(EmailAvailable));
			RaisePropertyChanged(nameof(TextAvailable));
		}

		public override void OnNavigatedFrom(INavigationParameters parameters)
		{
			base.OnNavigatedFrom(parameters);

			switch (parameters.GetNavigationMode())
			{
				case NavigationMode.Back:
					// Stays null until a first email or text request, because the Code path never
					// creates a request object.
					if (requestActivationCode != null)
					{
						// Only backward navigation cancels the pending request; any other mode
						// lets it run to completion.
						requestActivationCode.Cancel();
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Re-raises the getters that bindings read, so that after a text refresh they fetch
		/// freshly localized strings.
		/// </summary>
		public override void RepopulateText()
		{
			base.RepopulateText();
			RaisePropertyChanged(nameof(TitleText));
			RaisePropertyChanged(nameof(ActivationCodeNeededText));
			RaisePropertyChanged(nameof(DeliveryMethod1Text));
			RaisePropertyChanged(nameof(DeliveryMethod2Text));
			RaisePropertyChanged(nameof(DeliveryMethod3Text));
			RaisePropertyChanged(nameof(ApplicationId));
		}

		// Private methods
		private async Task RequestActivationCode()
		{
			Result result;
			ErrorMessageEncountered = false;	// reset these errors, so they don't persist by mistake

			// The Code choice skips the server entirely and never sets IsInProgress.
			if (SelectedDeliveryMethodType == DeliveryMethodType.Code)
			{
				await NavigateToCodeEntry();
				return;
			}
			IsInProgress = true;
			Params parameters = new Params(SelectedDeliveryMethodType);
			// A new instance is made for each request and replaces the field, so Cancel in
			// OnNavigatedFrom reaches only the latest one.
			requestActivationCode = new RequestActivationCode();
			result = await requestActivationCode.ExecuteAsync(parameters);

			// Logs are uploaded unless the remote config explicitly sets
			// LogUploadPatientValidation to false, and a missing AzureConfig counts as true; the
			// upload is fire-and-forget, so it does not hold up the result handling.
			if (Repository.Get<IRemotePlatformConfigDAO>().RemotePlatformConfigData.AzureConfig?.LogUploadPatientValidation ?? true)
			{
				TaskUtil.FireAndForget<bool>(Repository.Get<ICloud>().UploadAndPurgeLogs, null, nameof(RequestActivationCode));
			}
			IsInProgress = false;
			EvaluateWarningConditions();

			switch (result)
			{
				// Only ProceedToCodeEntry navigates away; every other result keeps the user on
				// this page, and Canceled has no case at all.
				case Result.ProceedToCodeEntry:
					Log.Verify(LogEnum.DeliveryMethod_epp_us_pa_790);
					await NavigateToCodeEntry();
					break;
				case Result.MaxAttemptsExceeded:
					Log.Verify(LogEnum.DeliveryMethod_epp_us_pa_791);
					break;
				case Result.InternalServerError:
					// InternalServerError is the only result that shows a banner; the network,
					// server and MerlinDotNetError cases are only logged.
					ErrorMessageEncountered = true;
					ErrorMessageText = "msg.text.unknown_error".Localize();
					break;
				case Result.NetworkUnavailable:
				case Result.ServerUnavailable:
				case Result.MerlinDotNetError:
					Log.Verify(LogEnum.DeliveryMethod_epp_us_pa_792);
					break;
			}
		}

		private async Task DeliverByEmail()
		{
			SelectedDeliveryMethodType = DeliveryMethodType.Email;
			await RequestActivationCode();
		}

		private async Task DeliverByText()
		{
			SelectedDeliveryMethodType = DeliveryMethodType.PrimaryPhone;
			await RequestActivationCode();
		}

		private async Task EnterCode()
		{
			SelectedDeliveryMethodType = DeliveryMethodType.Code;
			await RequestActivationCode();
		}

		private async Task NavigateToCodeEntry()
		{
			// Stays empty for the Code choice, since no channel was picked.
			string deliveryTypeValue = string.Empty;

			if (SelectedDeliveryMethodType == DeliveryMethodType.Email)
			{
				deliveryTypeValue = DeliveryMethod1Text;
			}
			else if (SelectedDeliveryMethodType == DeliveryMethodType.PrimaryPhone)
			{
				deliveryTypeValue = DeliveryMethod2Text;
			}

			// CodeEntryPage receives the chosen type together with the label text that was shown
			// for that channel.
			await NavigationHelper.TestableNavigateAsyncWithParams(NavigationService, nameof(CodeEntry.CodeEntryPage), new NavigationParameters()
			{
				{ "deliveryType", SelectedDeliveryMethodType },
				{ "deliveryTypeValue", deliveryTypeValue }
			}).ConfigureAwait(false);
		}
	}
}
