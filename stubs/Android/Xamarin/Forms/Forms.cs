// Stands in for Xamarin.Forms' Android half: Forms.Init and the platform services it installs, so that
// Xamarin.Forms' own Application, pages, bindings, timers and animations run on the phone's main thread.
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Starts Xamarin.Forms on this phone.
    /// </summary>
    public static class Forms
    {
        /// <summary>
        /// Installs the platform services, the screen and the system resources, and registers the
        /// renderers that the loaded assemblies export. Called from the activity's OnCreate on the
        /// main thread, before the Application is built.
        /// </summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        #region Platform services

        private sealed class PlatformServices : IPlatformServices
        {
            private static readonly HttpClient http = new HttpClient();

            public bool IsInvokeRequired => !MainThread.IsMainThread;

            public string RuntimePlatform => Device.Android;

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainThread.BeginInvokeOnMainThread(action);

            public Ticker CreateTicker() => new MainThreadTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

            public string GetMD5Hash(string input) => Hex(MD5.HashData(Encoding.UTF8.GetBytes(input)));

            private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

            /// <summary>
            /// The text sizes of an Android phone, in units.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Header: return 96;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

            public IIsolatedStorageFile GetUserStoreForApplication() =>
                throw new NotSupportedException("The app keeps its files through its own file system.");

            /// <summary>
            /// Opens the URI in another app, as a view intent.
            /// </summary>
            public void OpenUriAction(Uri uri)
            {
                var intent = new Intent("android.intent.action.VIEW");
                intent.SetData(global::Android.Net.Uri.Parse(uri.ToString()));
                intent.AddFlags(ActivityFlags.NewTask);
                Xamarin.Essentials.Platform.AppContext.StartActivity(intent);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback) => RunTimer(interval, callback);

            public void QuitApplication() => throw new NotSupportedException("The host ends the app.");

            /// <summary>
            /// Nothing is drawn, so the native views take no room.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }

        /// <summary>
        /// Calls back on the main thread after each interval, for as long as the callback returns true.
        /// </summary>
        private static async void RunTimer(TimeSpan interval, Func<bool> callback)
        {
            bool again;
            do
            {
                await Task.Delay(interval).ConfigureAwait(false);
                var result = new TaskCompletionSource<bool>();
                MainThread.BeginInvokeOnMainThread(() => result.SetResult(callback()));
                again = await result.Task.ConfigureAwait(false);
            }
            while (again);
        }

        /// <summary>
        /// Drives animations at about 60 frames a second on the main thread.
        /// </summary>
        private sealed class MainThreadTicker : Ticker
        {
            private int run;

            protected override void EnableTimer()
            {
                var current = ++run;
                RunTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (current != run)
                    {
                        return false;
                    }
                    SendSignals();
                    return true;
                });
            }

            protected override void DisableTimer() => run++;
        }

        /// <summary>
        /// The screen of DeviceDisplay.
        /// </summary>
        private sealed class ScreenInfo : Internals.DeviceInfo
        {
            private static DisplayInfo Display => DeviceDisplay.MainDisplayInfo;

            public override Size PixelScreenSize => new Size(Display.Width, Display.Height);

            public override Size ScaledScreenSize => new Size(Display.Width / Display.Density, Display.Height / Display.Density);

            public override double ScalingFactor => Display.Density;
        }

        /// <summary>
        /// The system offers no styles of its own.
        /// </summary>
        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        #endregion
    }
}
