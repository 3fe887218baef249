/*
 * Backs the help and support screen. The constructor reads clinic, remote configuration, phone and
 * Azure data once, turns each missing value into "---", and stores the results in bindable
 * properties. The two phone setters also decide whether their number may be dialled. Both use the
 * IConfiguration device flag, and tech support also uses PhoneNumberUtil validation. Commands
 * bound to the view either dial through MakePhoneCall, which reads the current number and its
 * tappable flag, or navigate to the FAQ, tutorial or terms page. RepopulateText re-raises change
 * notifications so labels re-read their localized keys after a language switch.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using PatientApp.Features.Base;
using PatientApp.Utilities;
using Xamarin.Forms;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.Extensions;
using PatientApp.Data;
using Cytebex.Services.Platform.Logging;
using PhoneNumbers;
using Cytebex.Services.Platform.Configuration;
using PatientApp.PIM;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;

namespace PatientApp.Features.Help {
    public class HelpViewModel : BaseNavigationViewModel
    {
        /// <summary>
        /// The assignments below run the property setters, so both tappable flags are first decided
        /// here; any later assignment recomputes them.
        /// </summary>
        public HelpViewModel(INavigationService navigationService, IPageDialogService pageDialogService) 
            : base(navigationService, pageDialogService)
        { 
            // Additional variable initiated to avoid Null reference on the next Declaration.
            var systemProfile = ServiceUtil.Get<IPIM>()?.SystemProfile?.ClinicInformation;
            var remoteConfiguration = Repository.Get<IRemoteConfigDAO>()?.RemoteConfigData;
            var phoneData = Repository.Get<IPhoneDAO>()?.CurrentPhoneData;
            var azureData = Repository.Get<IAzureDAO>()?.AzureData;

            // Each ?? catches either a null source or a null field, and "---" is the placeholder
            // the view shows in that case.
            ClinicNameText = systemProfile?.ClinicName ?? "---"; 
            ClinicAddressText = systemProfile?.Address.ToString() ?? "---";
            ClinicPhoneNumberText = systemProfile?.ContactPhone.ToString() ?? "---";
            TechSupportNumberText = remoteConfiguration?.TechSupportContact ?? "---"; 
            AboutModelData = phoneData?.AppModel ?? "---";
            // Only the first eight characters of the Azure id are shown.
            AboutAzureIDData = azureData?.AzureId?.Substring(0, 8) ?? "---";
            AboutGTINData = remoteConfiguration?.GTIN ?? "---";
            // Unlike its neighbours this has no "---" fallback, so a missing phone record leaves
            // the version null.
            AboutAppVersionData = phoneData?.AppVer.GetShortAppVersion();

            // The command getters are read-only, so the view binds to these instances created once
            // here.
            HelpCallClinicTapped = new DelegateCommand(CallClinicAction);
            HelpCallSupportTapped = new DelegateCommand(CallTechSupportAction);
            HelpLinkFAQTapped = new DelegateCommand(NavigateToHelpFaqPage);
            HelpLinkTutorialTapped = new DelegateCommand(NavigateToHelpTutorialPage);
            HelpLinkEulaTapped = new DelegateCommand(NavigateToHelpEulaPage);
        }

        #region Graphical Title

        /// <summary>
        /// Localized on every read, which is what lets RepopulateText refresh it just by raising a
        /// change notification.
        /// </summary>
        public override string TitleText => "label.help_and_support".Localize();

        #endregion
        #region Clinic Information

        public string MyClinicTitle => "label.my_clinic".Localize();

        private string _clinicName;
        public string ClinicNameText
        {
            get => _clinicName;
            set => SetProperty(ref _clinicName, value);
        }

        private string _clinicAddr;
        public string ClinicAddressText
        {
            get => _clinicAddr;
            set => SetProperty(ref _clinicAddr, value);
        }


        /// <summary>
        /// Plain auto-property with no change notification of its own; the ClinicPhoneNumberText
        /// setter sets it and RepopulateText announces it.
        /// </summary>
        public bool IsClinicNumberTappable { get; set; }

        private string _clinicPhone;
        public string ClinicPhoneNumberText
        {
            get => _clinicPhone;
            // Stores the value without SetProperty and derives the tappable flag from the device
            // setting alone: dialling is off when IsCytebexPhone is true, whatever the number is.
            set
            {
                var config = ServiceUtil.Get<IConfiguration>();
                if (config.IsCytebexPhone)
                    IsClinicNumberTappable = false;
                else IsClinicNumberTappable = true;
                _clinicPhone = value;
            }
        }

        public ICommand HelpCallClinicTapped { get; }
        #endregion

        #region Tech Support Information

        public string MySupportTitle => "label.app_support".Localize();

        public string TechSupportText => "label.support_instruction".Localize();

        public bool IsTechSupportTappable { get; set; }

        private string _techSupportNumberText;
        public string TechSupportNumberText
        {
            get => _techSupportNumberText;
            // Normalizes the configured contact string, decides whether it may be dialled, and
            // stores the normalized text rather than the raw input.
            set
            {
                string str = value;
                // Keeps only the segment after the first "or"; for "A or B" the split gives "A "
                // and " B", and the trim below reduces the kept part to "B".
                if (str.Contains("or"))
                {
                    string[] array = str.Split(new string[] { "or" }, StringSplitOptions.None);
                    str = array[1];
                }
                str = str.Trim();
                // A leading international 00 becomes +, e.g. "0044 20 7946 0000" becomes "+44 20
                // 7946 0000", so the parser takes the country code from the number itself.
                if (str.StartsWith("00"))
                {
                    str = "+" + str.Remove(0, 2);
                }
                var phoneUtil = PhoneNumberUtil.GetInstance();
                try
                {
                    // For a number without +, the two-letter name of the current UI culture is
                    // passed as the default region.
                    var phoneNumber = phoneUtil.Parse(str, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
                    // Tappable becomes true only when the number parses, is valid and the device
                    // is not an IsCytebexPhone device.
                    if (phoneUtil.IsValidNumber(phoneNumber))
                    {
                        var config = ServiceUtil.Get<IConfiguration>();
                        if (config.IsCytebexPhone)
                            IsTechSupportTappable = false;
                        else IsTechSupportTappable = true;
                    }
                }
                catch (NumberParseException ex)
                {
                    Log.Error(LogEnum.CALL_NUMBER_NOT_VALID, memberName: nameof(TechSupportNumberText), args: ex.Message);
                    IsTechSupportTappable = false;
                }
                _techSupportNumberText = str;
                
            }
        }

        public ICommand HelpCallSupportTapped { get; }
        #endregion

        #region About
        
        public string MyAboutTitle => "label.about_this_app".Localize();

        public string AboutModelText => "label.model".Localize();

        private string _appModel;

        public string AboutModelData
        {
            get => _appModel;
            set => SetProperty(ref _appModel, value);
        }

        public string AboutAppVersionText => "label.app_version".Localize();

        private string _appVersion;
        public string AboutAppVersionData
        {
            get => _appVersion;
            set => SetProperty(ref _appVersion, value);
        }

        public string AboutGTINText => "label.gtin".Localize();

        private string _appGtin;
        public string AboutGTINData
        {
            get => _appGtin;
            set => SetProperty(ref _appGtin, value);
        }

        public string AboutAzureIDText => "label.app_id".Localize();

        private string _azureId;
        public string AboutAzureIDData
        {
            get => _azureId;
            set => SetProperty(ref _azureId, value);
        }
        #endregion

        #region Links
        
        public string HelpFaqText => "label.FAQ".Localize();
        public string HelpTutorialText => "label.try_the_demo".Localize();
        public string HelpEulaText => "label.user_agreement".Localize();
        public string HelpArrowRight => ">";

        public ICommand HelpLinkFAQTapped { get; }
        public ICommand HelpLinkTutorialTapped { get; }
        public ICommand HelpLinkEulaTapped { get; }
        #endregion

        #region Language Hook

        /// <summary>
        /// Called on a language change; raising each name makes bindings re-read the localized
        /// getters and the stored values, including the two tappable flags that announce nothing
        /// themselves.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged(nameof(MyClinicTitle));
            RaisePropertyChanged(nameof(ClinicNameText));
            RaisePropertyChanged(nameof(ClinicAddressText));
            RaisePropertyChanged(nameof(ClinicPhoneNumberText));
            RaisePropertyChanged(nameof(IsClinicNumberTappable));
            RaisePropertyChanged(nameof(MySupportTitle));
            RaisePropertyChanged(nameof(TechSupportText));
            RaisePropertyChanged(nameof(TechSupportNumberText));
            RaisePropertyChanged(nameof(IsTechSupportTappable));
            RaisePropertyChanged(nameof(HelpFaqText));
            RaisePropertyChanged(nameof(HelpTutorialText));
            RaisePropertyChanged(nameof(HelpEulaText));
        }
        #endregion

        #region Command Handlers
        /// <summary>
        /// Each link handler passes a page name and this view model's navigation service to
        /// NavigationHelper.
        /// </summary>
        private void NavigateToHelpFaqPage()
        {
            NavigationHelper.TestableNavigateAsync(NavigationService, nameof(FaqPage));
        }

        private void NavigateToHelpTutorialPage()
        {
            NavigationHelper.TestableNavigateAsync(NavigationService, nameof(Setup.Tutorial.TutorialPage));
        }

        private void NavigateToHelpEulaPage()
        {
            NavigationHelper.TestableNavigateAsync(NavigationService, nameof(Terms.TermsWebPage));
        }

        /// <summary>
        /// Dials first, then logs the click with the number, whether or not a call was actually
        /// opened.
        /// </summary>
        private void CallTechSupportAction()
        {
            MakePhoneCall(TechSupportNumberText, IsTechSupportTappable);
            Log.Info(LogEnum.UI_CLICK, memberName: nameof(CallTechSupportAction), args: TechSupportNumberText);
        }

        private void CallClinicAction()
        {
            MakePhoneCall(ClinicPhoneNumberText, IsClinicNumberTappable);
            Log.Info(LogEnum.CALL_CLINIC, memberName: nameof(CallClinicAction), args: ClinicPhoneNumberText);
        }

        /// <summary>
        /// Opens a tel: URI only when the text has at least eight characters and the flag is set,
        /// otherwise does nothing. The length counts spaces and + too, since the stored text is not
        /// stripped; "+44 20 7946 0000" counts 16.
        /// </summary>
        private void MakePhoneCall(string phoneNumber, bool isTappable)
        {
            if (phoneNumber.Length >= 8 & isTappable)
            {
                Device.OpenUri(new Uri("tel:" + phoneNumber));
            }
        }
        #endregion
    }
}
