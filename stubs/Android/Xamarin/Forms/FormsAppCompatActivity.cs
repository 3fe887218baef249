// Stands in for Xamarin.Forms' Android activity (Xamarin.Forms.Platform.Android.FormsAppCompatActivity):
// it shows the Application's current page, runs its lifecycle with the activity's, keeps the alerts the
// pages raise until they are answered, and makes the renderers of what is on screen.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AndroidX.AppCompat.App;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// The activity that hosts a Xamarin.Forms Application. The page on screen is the top modal page, or
    /// the main page, followed down through navigation pages to their current page; it appears while the
    /// activity is started, and disappears when another page takes its place or the activity stops.
    /// </summary>
    public class FormsAppCompatActivity : AppCompatActivity
    {
        private readonly ConditionalWeakTable<VisualElement, IRegisterable> renderers = new ConditionalWeakTable<VisualElement, IRegisterable>();
        private Application application;
        private Page mainPage;
        private Page shown;
        private bool started;
        private bool visible;

        /// <summary>
        /// The layout of the tab bar.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        /// <summary>
        /// The layout of the toolbar.
        /// </summary>
        public static int ToolbarResource { get; set; }

        /// <summary>
        /// The alerts on screen, oldest first. Answer one with SetResult and remove it. Read and changed
        /// on the main thread.
        /// </summary>
        public List<AlertArguments> Alerts { get; } = new List<AlertArguments>();

        /// <summary>
        /// The page on screen, or null while the activity is stopped.
        /// </summary>
        public Page ShownPage => shown;

        /// <summary>
        /// Shows the application from now on.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            this.application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName,
                (page, alert) => MainThread.BeginInvokeOnMainThread(() => Alerts.Add(alert)));
            application.PropertyChanged += OnPagesChanged;
            application.ModalPushed += (sender, e) => ShowCurrentPage();
            application.ModalPopped += (sender, e) => ShowCurrentPage();
            ShowCurrentPage();
        }

        protected override void OnStart()
        {
            base.OnStart();
            visible = true;
            if (started)
            {
                application?.SendResume();
            }
            else
            {
                started = true;
                application?.SendStart();
            }
            ShowCurrentPage();
        }

        protected override void OnStop()
        {
            visible = false;
            ShowCurrentPage();
            application?.SendSleep();
            base.OnStop();
        }

        /// <summary>
        /// The renderer of an element on screen, made on first call from the renderers that the
        /// assemblies export; null when none is exported for its type.
        /// </summary>
        public IRegisterable GetRenderer(VisualElement element) => renderers.GetValue(element, e =>
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IRegisterable>(e, this);
            (renderer as DatePickerRenderer)?.Attach((DatePicker)e);
            (renderer as WebViewRenderer)?.Attach((WebView)e);
            return renderer;
        });

        private void OnPagesChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage) || e.PropertyName == nameof(NavigationPage.CurrentPage))
            {
                ShowCurrentPage();
            }
        }

        private void ShowCurrentPage()
        {
            var main = application?.MainPage;
            if (mainPage != main)
            {
                if (mainPage != null)
                {
                    mainPage.PropertyChanged -= OnPagesChanged;
                }
                mainPage = main;
                if (main != null)
                {
                    main.PropertyChanged += OnPagesChanged;
                }
            }

            var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            for (var inner = page; inner != null; inner = (inner as IPageContainer<Page>)?.CurrentPage)
            {
                inner.IsPlatformEnabled = true;
                page = inner;
            }
            if (!visible)
            {
                page = null;
            }

            if (page != shown)
            {
                shown?.SendDisappearing();
                shown = page;
                shown?.SendAppearing();
            }
        }
    }
}
