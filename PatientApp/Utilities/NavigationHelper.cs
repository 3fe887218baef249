using System;
using System.Threading.Tasks;
using Prism.Navigation;

namespace PatientApp.Utilities
{
    /// <summary>
    /// Every page transition of the app goes through these delegates. Each hands on to the
    /// <see cref="INavigationService"/> it is given; tests may replace them.
    /// </summary>
    public static class NavigationHelper
    {
        #region Delegates

        /// <summary>
        /// The form of <see cref="TestableNavigateAsyncWithParams"/>, with the optional arguments of
        /// <see cref="INavigationService.NavigateAsync"/>.
        /// </summary>
        public delegate Task NavigateAsyncWithParams(INavigationService navigationService, string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        #endregion

        #region Properties

        /// <summary>
        /// Navigates to the page path name ("/A/B" resets the stack, "B" pushes, "../B" replaces).
        /// </summary>
        public static Func<INavigationService, string, Task> TestableNavigateAsync { get; set; } =
            (navigationService, name) => navigationService.NavigateAsync(name);

        /// <summary>
        /// Navigates to name with parameters that reach the next view model.
        /// </summary>
        public static NavigateAsyncWithParams TestableNavigateAsyncWithParams { get; set; } =
            (navigationService, name, parameters, useModalNavigation, animated) => navigationService.NavigateAsync(name, parameters, useModalNavigation, animated);

        /// <summary>
        /// Pops the page of the navigation service.
        /// </summary>
        public static Func<INavigationService, Task> TestableGoBackAsync { get; set; } =
            navigationService => navigationService.GoBackAsync();

        /// <summary>
        /// Pops every page above the root.
        /// </summary>
        public static Func<INavigationService, Task> TestableGoBackToRootAsync { get; set; } =
            navigationService => navigationService.GoBackToRootAsync();

        /// <summary>
        /// The page names from the root down to the page of the navigation service, such as
        /// "/CytebexNavigationPage/HomePage/TermsPage".
        /// </summary>
        public static Func<INavigationService, string> TestableGetNavigationUriPath { get; set; } =
            navigationService => navigationService.GetNavigationUriPath();

        #endregion
    }
}
