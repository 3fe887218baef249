// Stands in for Prism (not served here): the two interfaces of the root namespace that the app
// calls. Written from the app's callers.
using Prism.Ioc;

namespace Prism
{
    /// <summary>
    /// Lets the platform head add its own registrations before the app's.
    /// </summary>
    public interface IPlatformInitializer
    {
        /// <summary>
        /// Called by the application's constructor, before the app's own RegisterTypes.
        /// </summary>
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    /// <summary>
    /// A view model told whether its page is the one shown.
    /// </summary>
    public interface IActiveAware
    {
        /// <summary>
        /// Set to true when the page becomes the current page of its NavigationPage, and to false
        /// when another page takes its place or the whole stack is replaced.
        /// </summary>
        bool IsActive { get; set; }
    }
}
