using System;

namespace Cytebex.Platform.Common.Shared.Utils
{
    /// <summary>
    /// Provides utility methods for running actions on the main thread.
    /// </summary>
    public static class MainThreadUtil
    {
        /// <summary>
        /// Runs the specified action on the main thread.
        /// If already on the main thread, the action is executed immediately.
        /// Otherwise, the action is queued to be executed on the main thread.
        /// </summary>
        /// <param name="action">The action to be executed on the main thread.</param>
        public static void RunOnMain(Action action)
        {
            // On the main thread the action runs inline and finishes before RunOnMain returns.
            // From any other thread it is only queued and may run later. A null action does
            // nothing on either path.
            if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
            {
                action?.Invoke();
            }
            else
            {
                // Queue the task for execution on the main thread.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => action?.Invoke());
            }
        }
    }
}
