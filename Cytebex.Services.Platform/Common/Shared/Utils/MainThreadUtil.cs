/*
 * Runs an action on the main thread, inline if already there, else posted so the caller returns
 * first; a null action is ignored.
 */
using System;
using Xamarin.Essentials;

namespace Cytebex.Services.Platform.Common.Shared.Utils
{
    public static class MainThreadUtil
    {
        public static void RunOnMain(Action action)
        {
            if (MainThread.IsMainThread)
            {
                action?.Invoke();
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    action?.Invoke();
                });
            }
        }
    }
}
