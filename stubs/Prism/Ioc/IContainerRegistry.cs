// Stands in for Prism (not served here): the registrations the app makes. Written from the app's
// callers; the Unity container behind it is in Unity/PrismApplication.cs.
using Xamarin.Forms;

namespace Prism.Ioc
{
    /// <summary>
    /// Registrations made while the application starts.
    /// </summary>
    public interface IContainerRegistry
    {
        /// <summary>
        /// Resolving TFrom builds a new TTo each time.
        /// </summary>
        void Register<TFrom, TTo>() where TTo : TFrom;

        /// <summary>
        /// Makes the page reachable by its class name as a navigation segment.
        /// </summary>
        void RegisterForNavigation<TView>() where TView : Page;
    }
}
