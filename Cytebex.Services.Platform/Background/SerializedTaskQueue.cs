/*
 * Runs submitted actions one at a time, in submission order, on a single Java worker thread fed by
 * a bounded queue of 256 slots. Run wraps each Action in a Runnable and submits it while the
 * instance is not disposed. Dispose marks the instance disposed, so later Run calls do nothing,
 * then shuts the executor down.
 */
using System;
using Java.Lang;
using Java.Util.Concurrent;
using Runnable = Java.Lang.Runnable;

namespace Cytebex.Services.Platform.Background
{
    public sealed class SerializedTaskQueue : ISerializedTaskQueue, IDisposable
    {
        #region Member Variables

        private const int MaxQueueSize = 256;
        private readonly Java.Util.Concurrent.IBlockingQueue taskQueue;
        private readonly ThreadPoolExecutor threadPoolExecutor;

        /// <summary>
        /// True if dispose has been called on this task queue instance.
        /// </summary>
        private volatile bool isDisposed = false;

        #endregion

        public SerializedTaskQueue(string name)
        {
            taskQueue = new LinkedBlockingQueue(MaxQueueSize);
            // Core and maximum pool size of 1 keep a single worker, which is what serializes the
            // tasks.
            threadPoolExecutor = new ThreadPoolExecutor(1, 1, 0L,
                    Java.Util.Concurrent.TimeUnit.Milliseconds, taskQueue);
        }

        #region ISerializedTaskQueue Members

        public void Run(Action task)
        {
            if (!isDisposed)
            {
                // When 256 tasks are already waiting, the executor's default policy rejects the
                // submission with an exception.
                threadPoolExecutor.Submit(new Runnable(task));
            }
        }

        public void Dispose()
        {
            this.isDisposed = true;
            // Shutdown accepts no new tasks but still runs those already queued.
            this.threadPoolExecutor.Shutdown();
            this.threadPoolExecutor.Dispose();
        }

        #endregion

    }
}
