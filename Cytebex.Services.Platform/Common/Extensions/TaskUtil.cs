/*
 * Starts work on the thread pool without the caller waiting, with overloads for a plain action, a
 * value-returning function and task-returning functions. Each overload first logs, on the caller's
 * thread, a message with the worker-thread count, then logs start and finish messages inside the
 * task. The log label is name when given, otherwise the calling member's name. Each overload
 * attaches ContinueWithExceptionLogging to the task, so a fault is handed to that continuation
 * instead of reaching the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.Platform.Common.Extensions
{

    public static class TaskUtil
    {
        /// <summary>
        /// CallerMemberName supplies the caller's name; for example, a call from
        /// PerformBackgroundSafeTask without a name logs under "PerformBackgroundSafeTask".
        /// </summary>
        public static void FireAndForget(Action action, string name = null, [CallerMemberName] string memberName = "")
        {
            int MaxWorkerThreads, IOCompletionThreads;
            // The logged count is the number of worker threads currently free, read before the
            // task is queued; the I/O completion count is read but not logged.
            ThreadPool.GetAvailableThreads(out MaxWorkerThreads, out IOCompletionThreads);
            Log.Debug(LogEnum.P0284, null, args: new object[] { name ?? memberName, MaxWorkerThreads });
            Task.Run(() =>
            {
                Log.Debug(LogEnum.P0285, null, args: new object[] { name ?? memberName });

                try
                {
                    // A null action throws here, inside the task, after the start message is
                    // logged.
                    action();
                }
                finally
                {
                    // The finish message is written even when the action throws; the exception
                    // then faults the task and is handled by the continuation.
                    Log.Debug(LogEnum.P0286, null, args: new object[] { name ?? memberName });
                }

            }).ContinueWithExceptionLogging();
        }

        /// <summary>
        /// The returned task is awaited inside the Task.Run body, so the finish log is written
        /// once the function completes, and its faults reach the exception logging continuation.
        /// </summary>
        public static void FireAndForget(Func<Task> function, string name = null, [CallerMemberName] string memberName = "")
        {
            int MaxWorkerThreads, IOCompletionThreads;
            ThreadPool.GetAvailableThreads(out MaxWorkerThreads, out IOCompletionThreads);
            Log.Debug(LogEnum.P0284, null, args: new object[] { name ?? memberName, MaxWorkerThreads });

            Task.Run(async () =>
            {
                Log.Debug(LogEnum.P0285, null, args: new object[] { name ?? memberName });

                try
                {
                    // The whole function completes before the finally block.
                    await function();
                }
                finally
                {
                    Log.Debug(LogEnum.P0286, null, args: new object[] { name ?? memberName });
                }

            }).ContinueWithExceptionLogging();
        }

        /// <summary>
        /// The function's return value is discarded, so only its side effects and exceptions have
        /// any effect.
        /// </summary>
        public static void FireAndForget<T>(Func<T> function, string name = null, [CallerMemberName] string memberName = "")
        {
            int MaxWorkerThreads, IOCompletionThreads;
            ThreadPool.GetAvailableThreads(out MaxWorkerThreads, out IOCompletionThreads);
            Log.Debug(LogEnum.P0284, null, args: new object[] { name ?? memberName, MaxWorkerThreads });

            Task.Run(() =>
            {
                Log.Debug(LogEnum.P0285, null, args: new object[] { name ?? memberName });

                try
                {
                    // Nothing awaits this result, so a Task returned through this overload would
                    // not be observed here.
                    function();
                }
                finally
                {
                    Log.Debug(LogEnum.P0286, null, args: new object[] { name ?? memberName });
                }

            }).ContinueWithExceptionLogging();
        }

        /// <summary>
        /// As with the Func&lt;Task&gt; overload, the inner task is awaited and its faults are
        /// observed here.
        /// </summary>
        public static void FireAndForget<T>(Func<Task<T>> function, string name = null, [CallerMemberName] string memberName = "")
        {
            int MaxWorkerThreads, IOCompletionThreads;
            ThreadPool.GetAvailableThreads(out MaxWorkerThreads, out IOCompletionThreads);
            Log.Debug(LogEnum.P0284, null, args: new object[] { name ?? memberName, MaxWorkerThreads });

            Task.Run(async () =>
            {
                Log.Debug(LogEnum.P0285, null, args: new object[] { name ?? memberName });

                try
                {
                    // Awaiting keeps the finally block from running until the inner task
                    // completes, so the finish log reflects actual completion.
                    await function();
                }
                finally
                {
                    Log.Debug(LogEnum.P0286, null, args: new object[] { name ?? memberName });
                }

            }).ContinueWithExceptionLogging();
        }

    }

}
