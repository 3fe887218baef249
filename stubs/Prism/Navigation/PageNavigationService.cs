// Stands in for Prism (not served here): navigation on Xamarin.Forms NavigationPages, one service
// per page. Written from the app's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Logging;
using Unity;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// Navigates from one page (or, without a page, from the application's main page), creating
    /// pages from the container by their registered names and calling their view models'
    /// IInitialize, INavigatedAware and IActiveAware.
    /// </summary>
    internal class PageNavigationService : INavigationService
    {
        #region Fields

        private readonly IUnityContainer container;
        private readonly Page page;

        #endregion

        internal PageNavigationService(IUnityContainer container, Page page)
        {
            this.container = container;
            this.page = page;
        }

        #region INavigationService

        public async Task NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                parameters = parameters ?? new NavigationParameters();
                string[] segments = name.Split('/');
                Page from;
                Page below = null;
                NavigationPage navigationPage;
                int next = 1;
                if (segments[0].Length == 0)
                {
                    // An absolute name starts a new stack under a new NavigationPage; the page
                    // shown before stops being active.
                    from = CurrentPage(Application.Current.MainPage);
                    navigationPage = (NavigationPage)CreatePage(segments[1]);
                    // Pages of the replaced stack get no teardown call here, unlike Prism, which
                    // calls IDestructible.Destroy on the view models of the pages it removes; only
                    // IsActive is set to false on the page that was shown.
                    Application.Current.MainPage = navigationPage;
                    SetActive(from, false);
                    next = 2;
                }
                else
                {
                    navigationPage = NavigationPageOf();
                    from = navigationPage.CurrentPage;
                    if (segments[0] == "..")
                    {
                        below = from;
                    }
                    else
                    {
                        next = 0;
                    }
                }

                for (; next < segments.Length; next++)
                {
                    Page to = CreatePage(segments[next]);
                    (to.BindingContext as IInitialize)?.Initialize(parameters);
                    await navigationPage.PushAsync(to, animated);
                    (from?.BindingContext as INavigatedAware)?.OnNavigatedFrom(parameters);
                    (to.BindingContext as INavigatedAware)?.OnNavigatedTo(parameters);
                    from = to;
                }

                if (below != null)
                {
                    // The removed page's view model gets neither OnNavigatedFrom nor a Destroy
                    // call in this stub, while Prism calls IDestructible.Destroy on a page it
                    // removes.
                    navigationPage.Navigation.RemovePage(below);
                }
            }
            catch (Exception e)
            {
                LogFailure(e);
            }
        }

        public async Task GoBackAsync()
        {
            try
            {
                NavigationPage navigationPage = NavigationPageOf();
                if (navigationPage.StackDepth > 1 && (page == null || navigationPage.CurrentPage == page))
                {
                    await navigationPage.PopAsync();
                }
            }
            catch (Exception e)
            {
                LogFailure(e);
            }
        }

        public async Task GoBackToRootAsync()
        {
            try
            {
                await NavigationPageOf().PopToRootAsync();
            }
            catch (Exception e)
            {
                LogFailure(e);
            }
        }

        public string GetNavigationUriPath()
        {
            var path = new List<Page>();
            NavigationPage navigationPage = NavigationPageOf();
            if (navigationPage != null)
            {
                path.Add(navigationPage);
                foreach (Page stacked in navigationPage.Navigation.NavigationStack)
                {
                    path.Add(stacked);
                    if (stacked == page)
                    {
                        break;
                    }
                }
            }
            else if (page != null)
            {
                path.Add(page);
            }
            return string.Concat(path.Select(pathPage => "/" + pathPage.GetType().Name));
        }

        #endregion

        #region Pages

        private NavigationPage NavigationPageOf()
        {
            return (page == null ? Application.Current.MainPage : page.Parent) as NavigationPage;
        }

        private static Page CurrentPage(Page shown)
        {
            return shown is NavigationPage navigationPage ? navigationPage.CurrentPage : shown;
        }

        private Page CreatePage(string name)
        {
            // The container gives a bare object for a name that was never registered.
            Page created = container.Resolve<object>(name) as Page ?? throw new ArgumentException("No page is registered for navigation as " + name, nameof(name));
            if (created is NavigationPage navigationPage)
            {
                Watch(navigationPage);
            }
            return created;
        }

        /// <summary>
        /// Follows a NavigationPage's current page into IsActive, and gives the view models of a
        /// pop, the system back button's included, their Back callbacks.
        /// </summary>
        private static void Watch(NavigationPage navigationPage)
        {
            navigationPage.PropertyChanging += (sender, args) =>
            {
                if (args.PropertyName == nameof(NavigationPage.CurrentPage))
                {
                    SetActive(navigationPage.CurrentPage, false);
                }
            };
            navigationPage.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(NavigationPage.CurrentPage))
                {
                    SetActive(navigationPage.CurrentPage, true);
                }
            };
            navigationPage.Popped += (sender, args) => NavigatedBack(new[] { args.Page }, navigationPage.CurrentPage);
            navigationPage.PoppedToRoot += (sender, args) => NavigatedBack(((PoppedToRootEventArgs)args).PoppedPages.Reverse(), navigationPage.CurrentPage);
        }

        private static void NavigatedBack(IEnumerable<Page> popped, Page reached)
        {
            var parameters = new NavigationParameters { Mode = NavigationMode.Back };
            foreach (Page poppedPage in popped)
            {
                (poppedPage.BindingContext as INavigatedAware)?.OnNavigatedFrom(parameters);
            }
            (reached?.BindingContext as INavigatedAware)?.OnNavigatedTo(parameters);
        }

        private static void SetActive(Page shown, bool isActive)
        {
            if (shown?.BindingContext is IActiveAware activeAware)
            {
                activeAware.IsActive = isActive;
            }
        }

        #endregion

        private void LogFailure(Exception e)
        {
            container.Resolve<ILoggerFacade>().Log(e.ToString(), Category.Exception, Priority.High);
        }
    }
}
