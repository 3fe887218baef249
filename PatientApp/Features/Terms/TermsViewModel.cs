/*
 * Drives the terms-and-conditions screen, which serves as a welcome screen until any terms
 * acceptance is recorded. Both commands are enabled only while the device is online and a system
 * locale has been fetched, and lifecycle and connectivity callbacks raise Localized so the
 * bindings re-check it. Accepting records acceptance for the current locale in app data, saves it,
 * goes back, and sends a TncAcceptance message to the cloud without waiting. The EULA link opens a
 * web page only when remote config has content URLs.
 */
#region

using System;
using System.Linq;
using System.Globalization;
using System.Windows.Input;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Shared.Utils;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Cloud;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

#endregion

namespace PatientApp.Features.Terms
{
	public class TermsViewModel : BaseViewModel
	{
		private ICloud cloudService;
		/// <summary>
		/// Set in OnBackgrounded and cleared in OnForegrounded, so the phone profile check runs
		/// only on a return from the background, not on every foreground event.
		/// </summary>
		private bool isBackgrounded;

		#region Constructors

		public TermsViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(
			navigationService, pageDialogService)
		{
			// ObservesCanExecute re-evaluates the command whenever Localized raises
			// PropertyChanged, which is why several callbacks below raise "Localized" by name.
			AcceptClicked = new DelegateCommand(OnAccepted, () => Localized)
				.ObservesCanExecute(() => Localized);
			TermsLinkClicked = new DelegateCommand(NavigateToEula, () => Localized)
				.ObservesCanExecute(() => Localized);
			cloudService = ServiceUtil.Get<ICloud>();
		}

		#endregion

		#region Properties

		public bool ShowWelcome
		{
			get
			{
				// TncAccepted is keyed by locale; any entry, whatever its value, hides the welcome
				// wording.
				var tnc = Repository.Get<IAppDAO>().AppData.TncAccepted;
				return !tnc.Any();
			}
		}

		public string TitleText => ShowWelcome
			? "label.wel_app".Localize(Resources.Localization.Strings.label_wel_app)
			: "label.terms_and_conditions_title".Localize();

		public string TnCText1 => "label.wel_app_text1".Localize(Resources.Localization.Strings.label_wel_app_text1);

		public string TnCText2 => ShowWelcome
			? "label.wel_app_text2".Localize(Resources.Localization.Strings.label_wel_app_text2)
			: "label.tnc_update".Localize();

		public string TermsPolicy =>
			"label.terms_and_conditions".Localize(Resources.Localization.Strings.label_terms_and_conditions);

		public string AcceptText => "label.agree".Localize(Resources.Localization.Strings.label_agree);

		public bool Localized => IsInternetAvailable &&
			Repository.Get<IAppDAO>().AppData.LastSuccessfulSystemLocale != null;

		public ICommand AcceptClicked { get; private set; }
		public ICommand TermsLinkClicked { get; private set; }

		#endregion

		#region Methods

		public override void OnBackgrounded()
		{
			base.OnBackgrounded();
			isBackgrounded = true;
		}

		public override void OnForegrounded()
		{
			RaisePropertyChanged("Localized");
			base.OnForegrounded();

			// The first foreground event after construction returns here, having only refreshed
			// Localized.
			if (!isBackgrounded)
			{
				return;
			}

			isBackgrounded = false;

			if (ServiceUtil.Get<IConfiguration>().GetConnectivityStatus() ==
				ConnectivityStatus.None)
			{
				return;
			}

			var appData = Repository.Get<IAppDAO>().AppData;
			// A missing locale means localized text was never fetched, so the app re-checks the
			// phone profile once connectivity exists.
			if (appData.LastSuccessfulSystemLocale == null)
			{
				PatientApplication.SharedInstance.CheckPhoneProfile();
			}
		}

		public override void OnAppearing()
		{
			base.OnAppearing();
			if (TimerUtil.IsTimerRunning("LaunchToFirstScreen"))
			{
				Log.Info(LogEnum.AppLaunching,
					args: TimerUtil.StopTimer("LaunchToFirstScreen").TotalMilliseconds);
			}
		}

		/// <summary>
		/// Overridden with no body, so a terms update triggers nothing extra on this screen.
		/// </summary>
		protected override void TnCUpdated()
		{
		}

		public override void RepopulateText()
		{
			base.RepopulateText();
			RaisePropertyChanged("TitleText");
			RaisePropertyChanged("TnCText1");
			RaisePropertyChanged("TnCText2");
			RaisePropertyChanged("AcceptText");
			RaisePropertyChanged("Localized");
			RaisePropertyChanged("ShowWelcome");
		}

		protected override void OnConnectivityStatusChanged(object sender, ConnectivityStatusChangedEventArgs args)
		{
			base.OnConnectivityStatusChanged(sender, args);
			RaisePropertyChanged("Localized");
		}

		#endregion

		#region Private Methods

		private void OnAccepted()
		{
			try
			{
				// The back navigation is started but not awaited, so the acceptance is saved while
				// navigation proceeds.
				NavigationHelper.TestableGoBackAsync(NavigationService);
				// Falls back to the device culture name, for example "en-US", when remote config
				// has no content URLs.
				var currentLocale = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.ContentUrls?.Locale ??
					CultureInfo.CurrentCulture.ToString();
				Log.Info(LogEnum.TncAcceptanceUpdated, args: currentLocale);
				var appDao = Repository.Get<IAppDAO>();
				appDao.AppData.TncAccepted[currentLocale] = true;
				appDao.Save();
				TaskUtil.FireAndForget(() =>
					cloudService.EnqueueAndSend(new TncAcceptance {Locale = currentLocale}, null));
			}
			catch (Exception e)
			{
				Log.Error(LogEnum.Features, e);
			}
		}

		/// <summary>
		/// Guards against repeated taps starting a second navigation while one is still awaited.
		/// </summary>
		private bool _navigating;

		private async void NavigateToEula()
		{
			if (_navigating)
			{
				return;
			}

			_navigating = true;
			if (Repository.Get<IRemoteConfigDAO>().RemoteConfigData?.ContentUrls != null)
			{
				await NavigationHelper.TestableNavigateAsync(NavigationService, "TermsWebPage");
			}

			// Reached also when content URLs are missing, so the link simply does nothing and
			// stays usable.
			_navigating = false;
		}

		#endregion
	}
}
