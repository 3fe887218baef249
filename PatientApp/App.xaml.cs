/*
 * Bootstraps the Prism-based Xamarin.Forms application: it registers the navigable pages with the
 * container, installs a convention that maps each page type to its view model type, and hands the
 * Prism navigation service to the shared PatientApplication instance on start. Prism runs
 * RegisterTypes and OnInitialized during construction, before Xamarin.Forms calls OnStart, so the
 * view model resolver and the shared navigation service exist only after OnStart. Each lifecycle
 * method logs either an entry event or the milliseconds its own work took, measured from
 * DateTimeOffset.UtcNow.
 */
using System;
using System.Globalization;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.Features.Compatibility;
using PatientApp.Features.Help;
using PatientApp.Features.History;
using PatientApp.Features.Home;
using PatientApp.Features.ManualTransmission;
using PatientApp.Features.MyDevice;
using PatientApp.Features.PatientNotifier;
using PatientApp.Features.Setup.CodeEntry;
using PatientApp.Features.Setup.DeliveryMethod;
using PatientApp.Features.Setup.GettingStarted;
using PatientApp.Features.Setup.PairDevice;
using PatientApp.Features.Setup.PatientInfo;
using PatientApp.Features.Setup.SetupComplete;
using PatientApp.Features.Setup.Tutorial;
using PatientApp.Features.Terms;
using PatientApp.Logging;
using PatientApp.Utilities;
using Prism;
using Prism.Ioc;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Unity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Parameterless entry point that chains to the initializer overload with no platform
        /// initializer, then loads the XAML resources.
        /// </summary>
        public App() : this(null)
        {
            InitializeComponent();
        }

        public App(IPlatformInitializer initializer = null) : base(initializer)
        {
        }

        /// <summary>
        /// Elapsed time measured here includes RegisterNavigation, which also logs its own timing
        /// separately.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var timer = DateTimeOffset.UtcNow;

            RegisterNavigation(containerRegistry);

            containerRegistry.Register<ILoggerFacade, PrismLogger>();
            
            Log.Info(LogEnum.RegistrationTiming, null, "RegisterTypes", GetType().Name, 62, DateTimeOffset.UtcNow.Subtract(timer).TotalMilliseconds);
        }

        protected override void OnInitialized()
        {
            Log.Debug(LogEnum.AppEntry, null, "OnInitialized", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\PatientApp\\PatientApp\\App.xaml.cs", 67, new object[]{});
            
            var timer = DateTimeOffset.UtcNow;
            
            InitializeComponent();

            Log.Info(LogEnum.InitializationTiming, null, "OnInitialized", GetType().Name, 73, DateTimeOffset.UtcNow.Subtract(timer).TotalMilliseconds);
        }

        protected override void OnStart()
        {
            Log.Debug(LogEnum.AppStart, null, "OnStart", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\PatientApp\\PatientApp\\App.xaml.cs", 78, new object[]{});
            var timer = DateTimeOffset.UtcNow;
            
            // Must be set before the first page is resolved, so that pages auto-wire their view
            // models through ResolveViewModelType instead of Prism's default convention.
            ViewModelLocationProvider.SetDefaultViewTypeToViewModelTypeResolver(ResolveViewModelType);
            
            // The shared instance outlives this method, so the navigation service is handed over,
            // and the instance's own OnStart runs, only on the first call; later calls skip
            // straight to ShowInitialScreen.
            if (PatientApplication.SharedInstance.NavigationService == null)
            {
                PatientApplication.SharedInstance.NavigationService = NavigationService;
                // Receives the flag's value before it is cleared below.
                PatientApplication.SharedInstance.OnStart(IsLaunchingToForeground);
            }
            
            PatientApplication.SharedInstance.ShowInitialScreen();
            // Cleared after every start, so only the first start can report true.
            IsLaunchingToForeground = false;
            Log.Info(LogEnum.StartTiming, null, "OnStart", GetType().Name, 95, DateTimeOffset.UtcNow.Subtract(timer).TotalMilliseconds);
        }

        protected override void OnSleep()
        {
            Log.Info(LogEnum.AppSleep, null, "OnSleep", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\PatientApp\\PatientApp\\App.xaml.cs", 100, new object[]{});
        }

        protected override void OnResume()
        {
            Log.Info(LogEnum.AppResume, null, "OnResume", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\PatientApp\\PatientApp\\App.xaml.cs", 105, new object[]{});
        }

        /// <summary>
        /// Set by callers outside this class before OnStart runs.
        /// </summary>
        public bool IsLaunchingToForeground { get; set; }

        /// <summary>
        /// Derives the view model type name from the page type by convention; returns null if no
        /// such type exists in the page's assembly.
        /// </summary>
        private Type ResolveViewModelType(Type viewType)
        {
            // Replace removes every occurrence of "Page" in the full name, not just a trailing
            // one, so namespaces or names containing "Page" elsewhere are altered too. For
            // example, PatientApp.Features.Home.HomePage becomes PatientApp.Features.Home.Home.
            string viewName = viewType.FullName.Replace("Page", "");
            var viewAssemblyName = viewType.Assembly.FullName;
            // Appending "ViewModel" plus the assembly-qualified suffix turns the example into
            // PatientApp.Features.Home.HomeViewModel in the same assembly as the page.
            return Type.GetType(
                string.Format(CultureInfo.InvariantCulture, "{0}ViewModel, {1}", viewName, viewAssemblyName));
        }
        
        /// <summary>
        /// Each page registered here can be navigated to by its type name.
        /// </summary>
        private void RegisterNavigation(IContainerRegistry containerRegistry)
        {
            var timer = DateTimeOffset.UtcNow;
            
            containerRegistry.RegisterForNavigation<CytebexNavigationPage>();
            containerRegistry.RegisterForNavigation<TermsPage>();
            containerRegistry.RegisterForNavigation<TermsWebPage>();
            containerRegistry.RegisterForNavigation<GettingStartedPage>();
            containerRegistry.RegisterForNavigation<TutorialPage>();
            containerRegistry.RegisterForNavigation<PatientInfoPage>();
            containerRegistry.RegisterForNavigation<DeliveryMethodPage>();
            containerRegistry.RegisterForNavigation<CodeEntryPage>();
            containerRegistry.RegisterForNavigation<PairDevicePage>();
            containerRegistry.RegisterForNavigation<SetupCompletePage>();
            containerRegistry.RegisterForNavigation<HomePage>();
            containerRegistry.RegisterForNavigation<MyDevicePage>();
            containerRegistry.RegisterForNavigation<HelpPage>();
            containerRegistry.RegisterForNavigation<FaqPage>();
            containerRegistry.RegisterForNavigation<CompatibilityPage>();
            containerRegistry.RegisterForNavigation<ManualTransmissionPage>();
            containerRegistry.RegisterForNavigation<TransmittingPage>();
            containerRegistry.RegisterForNavigation<HistoryPage>();
            containerRegistry.RegisterForNavigation<PatientNotifierPage>();
            
            Log.Info(LogEnum.NavigationTiming, null, "RegisterNavigation", "C:\\Users\\devuser\\Documents\\GitHub\\pa_x\\PatientApp\\PatientApp\\App.xaml.cs", 165, DateTimeOffset.UtcNow.Subtract(timer).TotalMilliseconds);
        }

        private void EtpTapped(object sender, EventArgs args)
        {

        }

        /// <summary>
        /// Delegates back navigation to a helper that takes the navigation service as a parameter.
        /// </summary>
        private void BackTapped(object sender, EventArgs args)
        {
            NavigationHelper.TestableGoBackAsync(NavigationService);
        }
    }
}
