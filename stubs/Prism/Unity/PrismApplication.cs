// Stands in for Prism (not served here): the application base that builds the Unity container,
// takes the registrations and wires view models to their pages. Written from the app's callers.
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Unity;
using Unity.Resolution;
using Xamarin.Forms;

namespace Prism.Unity
{
    /// <summary>
    /// The application: its constructor registers the platform's types and then the app's, and
    /// runs OnInitialized. View models are built by the container, each with a navigation
    /// service of its own page.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        #region Container

        private sealed class ContainerRegistry : IContainerRegistry
        {
            private readonly IUnityContainer container;

            internal ContainerRegistry(IUnityContainer container)
            {
                this.container = container;
            }

            public void Register<TFrom, TTo>() where TTo : TFrom
            {
                container.RegisterType<TFrom, TTo>();
            }

            public void RegisterForNavigation<TView>() where TView : Page
            {
                // Pages are found by name when a navigation segment is resolved.
                container.RegisterType<object, TView>(typeof(TView).Name);
            }
        }

        private readonly IUnityContainer container = new UnityContainer();

        #endregion

        /// <summary>
        /// Registers, then initializes; the platform calls OnStart afterwards.
        /// </summary>
        protected PrismApplication(IPlatformInitializer initializer = null)
        {
            container.RegisterType<IPageDialogService, PageDialogService>();
            NavigationService = new PageNavigationService(container, null);
            ViewModelLocationProvider.ViewModelFactory = (view, viewModelType) =>
                container.Resolve(viewModelType, new DependencyOverride(typeof(INavigationService), new PageNavigationService(container, view as Page)));

            var registry = new ContainerRegistry(container);
            initializer?.RegisterTypes(registry);
            RegisterTypes(registry);
            OnInitialized();
        }

        /// <summary>
        /// Navigates from the application's main page.
        /// </summary>
        protected INavigationService NavigationService { get; }

        /// <summary>
        /// The app's registrations.
        /// </summary>
        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        /// <summary>
        /// Runs once the registrations are made.
        /// </summary>
        protected abstract void OnInitialized();
    }
}
