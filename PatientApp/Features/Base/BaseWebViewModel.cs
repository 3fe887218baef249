using System.Windows.Input;
using Cytebex.Services.Platform.Logging;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// Base for view models of web pages: the page loads Url. While there is no internet, or when
    /// the page fails to load, the no-connectivity image shows instead of the web view; while it
    /// loads, the progress indicator shows.
    /// </summary>
    public abstract class BaseWebViewModel : BaseNavigationViewModel
    {
        private string url;
        private bool webViewVisible;
        private bool noConnectivityVisible;

        public BaseWebViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            WebViewNavigatingCommand = new Command<string>(OnWebViewNavigating);
            WebViewNavigatedCommand = new Command<WebNavigationResult>(OnWebViewNavigated);
        }

        /// <summary>
        /// The address of the web page; the derived view models set it on navigation.
        /// </summary>
        public string Url
        {
            get => url;
            set
            {
                if (SetProperty(ref url, value))
                {
                    RaisePropertyChanged(nameof(Source));
                }
            }
        }

        public WebViewSource Source => Url;

        public bool WebViewVisible
        {
            get => webViewVisible;
            set => SetProperty(ref webViewVisible, value);
        }

        public bool NoConnectivityVisible
        {
            get => noConnectivityVisible;
            set => SetProperty(ref noConnectivityVisible, value);
        }

        public ICommand WebViewNavigatingCommand { get; }

        public ICommand WebViewNavigatedCommand { get; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            ShowWebView(IsInternetAvailable);
        }

        private void OnWebViewNavigating(string target)
        {
            Log.Info(LogEnum.UI, GetType().Name, target);
            IsInProgress = true;
        }

        private void OnWebViewNavigated(WebNavigationResult result)
        {
            Log.Info(LogEnum.UI, GetType().Name, result);
            IsInProgress = false;
            ShowWebView(result == WebNavigationResult.Success);
        }

        private void ShowWebView(bool visible)
        {
            WebViewVisible = visible;
            NoConnectivityVisible = !visible;
        }
    }
}
