using System;
using System.Threading.Tasks;

using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class TaskExtensions
{
    public delegate TResult OnFaultedAction<out TResult>();

    /// <summary>Continue with exception logging.</summary>
    /// <param name="task">Task</param>
    /// <returns>Task</returns>
    public static Task ContinueWithExceptionLogging(this Task task)
    {
        // OnlyOnFaulted means the returned task is canceled when the original succeeds, so
        // awaiting it then throws.
        return task.ContinueWith(t => { Log.Error(LogEnum.P0390, t?.Exception?.Flatten(), "ContinueWithExceptionLogging", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\Extensions\\TaskExtensions.cs", 19, t?.Exception?.Flatten()?.Message); }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Continue with exception logging.</summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="task">Task</param>
    /// <returns>Task</returns>
    public static Task<T> ContinueWithExceptionLogging<T>(this Task<T> task)
    {
        return task.ContinueWith(t =>
                      {
                          if (!t.IsFaulted) return t.GetAwaiter().GetResult();
                          Log.Error(LogEnum.P0390, t?.Exception?.Flatten(), "ContinueWithExceptionLogging", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\Extensions\\TaskExtensions.cs", 30, t?.Exception?.Flatten()?.Message);
                          // A faulted task yields default(T) instead of rethrowing. A successful
                          // one passes its result through.
                          return default(T);
                      }, TaskContinuationOptions.None);
    }

    /// <summary>   The given action will be executed when the task falls into the Faulted state. </summary>
    /// <param name="task">     task to use. </param>
    /// <param name="onException">  OnExceptionAction.Invoke() </param>
    /// <returns>   task</returns>
    public static Task ContinueWithExceptionHandling(this Task task, Action onException)
    {
        return task.ContinueWith(t =>
        {
            // Logs first, then runs the optional callback. A null callback only logs.
            Log.Error(LogEnum.P0390, task?.Exception?.Flatten(), "ContinueWithExceptionHandling", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\Extensions\\TaskExtensions.cs", 43, task?.Exception?.Flatten()?.Message);
            onException?.Invoke();
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>   The given action will be executed when the task falls into the Faulted state. </summary>
    /// <typeparam name="T">    Generic type parameter. </typeparam>
    /// <param name="task">     task to use. </param>
    /// <param name="onException">  OnExceptionAction.Invoke() </param>
    /// <returns>   task</returns>
    public static Task<T> ContinueWithExceptionHandling<T>(this Task<T> task, OnFaultedAction<T> onException)
    {
        return task.ContinueWith(t =>
        {
            if (!t.IsFaulted) return t.GetAwaiter().GetResult();
            Log.Error(LogEnum.P0390, task?.Exception?.Flatten(), "ContinueWithExceptionHandling", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\Extensions\\TaskExtensions.cs", 56, task?.Exception?.Flatten()?.Message);
            // The callback supplies the replacement result. Without one, default(T) is returned.
            return onException == null ? default : onException.Invoke();
        }, TaskContinuationOptions.None);
    }
}
