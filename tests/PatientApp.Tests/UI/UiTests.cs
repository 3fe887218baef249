/*
 * Starts the app in order: Forms, platform services, configuration, dependency registration, then
 * App on the main thread. It then drives the FAQ page's WebView through failed and successful
 * loads, and an IconFontButton through enable changes. All UI creation and events go through
 * OnMain, which blocks until the main-thread action finishes, so each following assertion sees its
 * effects.
 */
using System;
using Cytebex.Config;
using PatientApp;
using PatientApp.Features.Help;
using PatientApp.UI.Controls;
using Tests.Platform;
using Xamarin.Forms;
using Xunit;

namespace Tests.UI
{
    public class UiTests
    {
        private static PatientApp.App StartApp()
        {
            Forms.Init(null, null);
            // Sets up the service repository and platform services before RegisterAll adds the
            // app's own registrations.
            PlatformServices.Register();
            ConfigurationManager.SharedInstance.Load();
            Dependencies.SharedInstance.RegisterAll();
            PatientApp.App app = null;
            OnMain(() => app = new PatientApp.App());
            return app;
        }

        /// <summary>
        /// Runs on the phone's main thread, as the app's UI does; what that posts back to it runs
        /// before the next call.
        /// </summary>
        private static void OnMain(Action action)
        {
            // GetResult blocks the test thread until the action ends and rethrows any exception it
            // raised.
            Device.InvokeOnMainThreadAsync(action).GetAwaiter().GetResult();
        }

        [Fact]
        public void WebPageShowsTheNoConnectivityImageWhileItsPageFailsToLoad()
        {
            StartApp();
            FaqViewModel viewModel = null;
            WebView webView = null;
            OnMain(() =>
            {
                var page = new FaqPage();
                viewModel = new FaqViewModel(null, null);
                page.BindingContext = viewModel;
                // Looks the control up by its x:Name, so renaming it in the page's markup breaks
                // the lookup.
                webView = page.FindByName<WebView>("WebView");
            });
            // Relies on the WebView sitting in a StackLayout whose first child is the
            // no-connectivity image.
            var noConnectivityImage = ((StackLayout)webView.Parent).Children[0];

            // Simulates the start of a page load, which the view model marks as in progress.
            OnMain(() => webView.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "http://127.0.0.1/faq")));
            Assert.True(viewModel.IsInProgress);

            // A failed load ends the progress, hides the WebView and shows the image in its place.
            OnMain(() => webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, null, "http://127.0.0.1/faq", WebNavigationResult.Failure)));
            Assert.False(viewModel.IsInProgress);
            Assert.False(webView.IsVisible);
            Assert.True(noConnectivityImage.IsVisible);

            // A later successful load swaps them back.
            OnMain(() => webView.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, null, "http://127.0.0.1/faq", WebNavigationResult.Success)));
            Assert.True(webView.IsVisible);
            Assert.False(noConnectivityImage.IsVisible);
        }

        [Fact]
        public void IconFontButtonTakesTheStyleOfItsEnabledState()
        {
            var app = StartApp();
            IconFontButton button = null;
            OnMain(() => button = new IconFontButton { EnabledStyle = (Style)app.Resources["Next_Enabled"], DisabledStyle = (Style)app.Resources["Next_Disabled"] });
            // A new button is enabled, so it starts with the enabled style's text colour.
            Assert.Equal(app.Resources["Button_Primary"], button.TextColor);

            // Disabling swaps in DisabledStyle, and re-enabling restores EnabledStyle.
            OnMain(() => button.IsEnabled = false);
            Assert.Equal(app.Resources["Button_Disabled"], button.TextColor);

            OnMain(() => button.IsEnabled = true);
            Assert.Equal(app.Resources["Button_Primary"], button.TextColor);
        }
    }
}
