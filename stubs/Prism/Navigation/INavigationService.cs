// Stands in for Prism (not served here): the navigation contract that the app's view models are
// given, and the parameters and callbacks of a navigation step. Written from the app's callers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prism.Navigation
{
    /// <summary>
    /// Navigation by page names, from the page the service belongs to.
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// "/A/B/C" replaces the application's main page with A and pushes B, then C, onto it;
        /// "B" pushes B; "../B" pushes B and removes the page below it. Failures are logged, not
        /// thrown. The app navigates only inside its NavigationPage, so useModalNavigation is
        /// not acted on.
        /// </summary>
        Task NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        /// <summary>
        /// Pops this service's page when it is the current page and not the root.
        /// </summary>
        Task GoBackAsync();

        /// <summary>
        /// Pops every page above the root of this service's NavigationPage.
        /// </summary>
        Task GoBackToRootAsync();

        /// <summary>
        /// The page names from the NavigationPage down to this service's page, such as
        /// "/CytebexNavigationPage/HomePage/TermsPage".
        /// </summary>
        string GetNavigationUriPath();
    }

    /// <summary>
    /// The direction of a navigation step.
    /// </summary>
    public enum NavigationMode
    {
        /// <summary>A page was popped.</summary>
        Back,
        /// <summary>A page was pushed.</summary>
        New
    }

    /// <summary>
    /// Values handed from one view model to the next.
    /// </summary>
    public interface INavigationParameters
    {
        /// <summary>
        /// The value of the key, or null when it is missing.
        /// </summary>
        object this[string key] { get; }

        /// <summary>
        /// Gives the value of the key when it is there and of type T (or null).
        /// </summary>
        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// The parameters of a navigation step, filled with a collection initializer.
    /// </summary>
    public class NavigationParameters : INavigationParameters, IEnumerable
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal NavigationMode Mode { get; set; } = NavigationMode.New;

        /// <summary>
        /// Adds a key and its value.
        /// </summary>
        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        /// <inheritdoc/>
        public object this[string key] => values.TryGetValue(key, out object value) ? value : null;

        /// <inheritdoc/>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (values.TryGetValue(key, out object stored) && (stored == null || stored is T))
            {
                value = (T)stored;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// The parameters as "key=value&amp;key=value".
        /// </summary>
        public override string ToString()
        {
            return string.Join("&", values.Select(pair => pair.Key + "=" + pair.Value));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    /// <summary>
    /// Reads what the navigation added to the parameters.
    /// </summary>
    public static class INavigationParametersExtensions
    {
        /// <summary>
        /// Back for the parameters of a pop, New otherwise.
        /// </summary>
        public static NavigationMode GetNavigationMode(this INavigationParameters parameters)
        {
            return (parameters as NavigationParameters)?.Mode ?? NavigationMode.New;
        }
    }

    /// <summary>
    /// A view model told before its page is pushed.
    /// </summary>
    public interface IInitialize
    {
        /// <summary>
        /// Called with the step's parameters before the page is pushed.
        /// </summary>
        void Initialize(INavigationParameters parameters);
    }

    /// <summary>
    /// A view model told when its page is left and when it is reached.
    /// </summary>
    public interface INavigatedAware
    {
        /// <summary>
        /// Called after another page was pushed over this one, or this one was popped.
        /// </summary>
        void OnNavigatedFrom(INavigationParameters parameters);

        /// <summary>
        /// Called after this page was pushed, or the page above it was popped.
        /// </summary>
        void OnNavigatedTo(INavigationParameters parameters);
    }
}
