// Stands in for Xamarin.Forms' Android web view renderer (Xamarin.Forms.Platform.Android.WebViewRenderer):
// it loads the WebView's address, tells the view it is navigating and then whether the page came, as
// Android's WebView does, and keeps the page's text for the screen.
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.Content;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(WebView), typeof(WebViewRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Shows a WebView's page: the address is fetched whenever the source changes.
    /// </summary>
    public class WebViewRenderer : IRegisterable
    {
        private static readonly HttpClient http = new HttpClient();
        private WebView element;

        public WebViewRenderer(Context context)
        {
        }

        /// <summary>
        /// The text of the page on screen, without its markup; null while none is loaded.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Puts the web view on screen.
        /// </summary>
        internal void Attach(WebView element)
        {
            this.element = element;
            element.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                {
                    Load();
                }
            };
            Load();
        }

        private async void Load()
        {
            Text = null;
            if (!(element.Source is UrlWebViewSource source))
            {
                return;
            }
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, source.Url);
            element.SendNavigating(navigating);
            if (navigating.Cancel)
            {
                return;
            }
            string text = null;
            try
            {
                var html = await http.GetStringAsync(source.Url);
                text = Regex.Replace(Regex.Replace(html, "<(head|script|style)[^>]*>.*?</\\1>|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "\\s+", " ").Trim();
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is OperationCanceledException)
            {
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Text = text;
                element.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, source.Url, text != null ? WebNavigationResult.Success : WebNavigationResult.Failure));
            });
        }
    }
}
