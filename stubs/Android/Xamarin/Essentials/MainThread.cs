// Stands in for the platform half of Xamarin.Essentials' MainThread and Platform: the app's main thread,
// its context and its current activity.
using System;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The app's main thread: the main looper's.
    /// </summary>
    public static class MainThread
    {
        /// <summary>
        /// True on the main thread.
        /// </summary>
        public static bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Queues the action on the main thread and returns at once, also when called from it.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);
    }

    /// <summary>
    /// The app's context and the activity that is on screen.
    /// </summary>
    public static class Platform
    {
        private static WeakReference<Activity> currentActivity;

        /// <summary>
        /// The application context.
        /// </summary>
        public static Context AppContext => Application.Context;

        /// <summary>
        /// The activity given to Init, while it lives.
        /// </summary>
        public static Activity CurrentActivity =>
            currentActivity != null && currentActivity.TryGetTarget(out var activity) ? activity : null;

        /// <summary>
        /// Called from the activity's OnCreate.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            currentActivity = new WeakReference<Activity>(activity);
        }
    }
}
