/*
 * Runs submitted actions one at a time, in submission order, on a single Java executor thread fed
 * by a bounded queue of at most 256 pending tasks.
 */
using System;
using Java.Util.Concurrent;

namespace Cytebex.Platform.Background
{
    public sealed class SerializedTaskQueue : ISerializedTaskQueue, IDisposable
    {
        private const int MaxQueueSize = 256;
        private readonly IBlockingQueue taskQueue;
        private readonly ThreadPoolExecutor threadPoolExecutor;
        private volatile bool isDisposed;

        public SerializedTaskQueue(string name)
        {
            this.taskQueue = new LinkedBlockingQueue(MaxQueueSize);
            // Core and maximum pool size of one give exactly one worker; once the queue holds 256
            // tasks, the executor's default policy rejects further submissions with an exception.
            this.threadPoolExecutor = new ThreadPoolExecutor(1, 1, 0, TimeUnit.Milliseconds, this.taskQueue);
        }

        public void Run(Action task)
        {
            // After Dispose, tasks are dropped without error.
            if (!this.isDisposed)
            {
                this.threadPoolExecutor.Submit(new Java.Lang.Runnable(task));
            }
        }

        public void Dispose()
        {
            this.isDisposed = true;
            // Shutdown lets already queued tasks finish but refuses new ones.
            this.threadPoolExecutor.Shutdown();
            this.threadPoolExecutor.Dispose();
        }
    }
}
