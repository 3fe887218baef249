/*
 * Each time this view model is navigated to, it sets its Url to the demo content address from the
 * remote configuration, then runs the base navigation handling.
 */
using Cytebex.Services.Platform.Data;
using PatientApp.Data;
using PatientApp.Features.Base;
using Prism.Navigation;
using Prism.Services;

namespace PatientApp.Features.Setup.Tutorial
{
    public class TutorialViewModel : BaseWebViewModel
    {
        public TutorialViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
        }
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // If ContentUrls is null, the null-conditional sets Url to null instead of throwing.
            Url = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.ContentUrls?.Demo;
            base.OnNavigatedTo(parameters);
        }
    }
}
