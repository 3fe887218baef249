/*
 * View model for the terms page. When the page is navigated to, it takes the terms address from
 * the remote configuration's content URLs and then hands off to the shared web view model.
 */
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Resources.Localization;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace PatientApp.Features.Terms
{
    public class TermsWebViewModel : BaseWebViewModel
    {
        public TermsWebViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Url is null when ContentUrls is missing. It is set before base.OnNavigatedTo runs,
            // so the base handler already sees the new Url.
            Url = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.ContentUrls?.Tnc;
            base.OnNavigatedTo(parameters);
        }
    }
}
