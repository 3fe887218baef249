/*
 * Shows the FAQ page in a web view, taking its address from the remote configuration each time the
 * page is navigated to.
 */
using Cytebex.Services.Platform.Data;
using PatientApp.Data;
using PatientApp.Features.Base;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.Help
{
    public class FaqViewModel : BaseWebViewModel
    {
        public FaqViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {

        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Url becomes null when the configuration has no ContentUrls; it is set before the
            // base handler runs.
            Url = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.ContentUrls?.Faq;
            base.OnNavigatedTo(parameters);
        }
    }
}
