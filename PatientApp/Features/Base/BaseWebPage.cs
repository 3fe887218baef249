using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// A page that shows a web page under the navigation bar. Its bar shows the view model's
    /// TitleText and BackButtonText.
    /// </summary>
    public class BaseWebPage : BaseNavigationPage
    {
        public BaseWebPage()
        {
            this.SetBinding(PageTitleTextProperty, nameof(BaseNavigationViewModel.TitleText));
            this.SetBinding(BackButtonTextProperty, nameof(BaseNavigationViewModel.BackButtonText));
        }
    }
}
