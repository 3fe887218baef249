// Stands in for Android (Mono.Android): java.util (UUID, Locale) and java.util.concurrent, whose
// executor runs its work for real on .NET threads.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;

namespace Java.Util
{
    /// <summary>java.util.UUID, equal by value.</summary>
    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid value;

        private UUID(Guid value) { this.value = value; }

        /// <summary>Parses the canonical form.</summary>
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        /// <summary>The value as a .NET Guid, for the stand-in's peripherals.</summary>
        internal Guid Guid => value;

        internal static UUID From(Guid value) => new UUID(value);

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is UUID other && other.value == value;

        /// <inheritdoc/>
        public override int GetHashCode() => value.GetHashCode();

        /// <inheritdoc/>
        public override string ToString() => value.ToString("D");
    }

    /// <summary>java.util.Locale, from the phone's language setting, else this machine's culture.</summary>
    public sealed class Locale : Java.Lang.Object
    {
        private readonly CultureInfo culture;

        private Locale(CultureInfo culture) { this.culture = culture; }

        /// <summary>The phone's language and region, which the app's own culture does not change.</summary>
        public static Locale Default =>
            new Locale(Android.StandIn.SystemStore.Get(Android.StandIn.Phone.LocaleKey) is string tag ? new CultureInfo(tag) : CultureInfo.InstalledUICulture);

        /// <summary>As Java writes it, e.g. en_US.</summary>
        public override string ToString() => string.IsNullOrEmpty(culture.Name) ? "en_US" : culture.Name.Replace('-', '_');
    }
}

namespace Java.Util.Concurrent
{
    /// <summary>A queue that an executor takes its work from.</summary>
    public interface IBlockingQueue : Android.Runtime.IJavaObject
    {
    }

    /// <summary>A bounded FIFO queue of work.</summary>
    public class LinkedBlockingQueue : Java.Lang.Object, IBlockingQueue
    {
        internal readonly BlockingCollection<Java.Lang.IRunnable> Items;

        /// <summary>A queue that holds at most capacity items.</summary>
        public LinkedBlockingQueue(int capacity) { Items = new BlockingCollection<Java.Lang.IRunnable>(new ConcurrentQueue<Java.Lang.IRunnable>(), capacity); }
    }

    /// <summary>Units of time.</summary>
    public sealed class TimeUnit : Java.Lang.Object
    {
        private TimeUnit() { }

        /// <summary>Milliseconds.</summary>
        public static TimeUnit Milliseconds { get; } = new TimeUnit();
    }

    /// <summary>Thrown when the queue is full.</summary>
    public class RejectedExecutionException : Exception
    {
        /// <summary>Says why.</summary>
        public RejectedExecutionException(string message) : base(message) { }
    }

    /// <summary>
    /// Runs submitted work on up to corePoolSize threads, in the queue's order. The threads start
    /// with the first submissions and wait for more; a task that throws ends only that task, as
    /// its Future would hold the exception. Shutdown lets the threads finish what is queued and
    /// end.
    /// </summary>
    public class ThreadPoolExecutor : Java.Lang.Object
    {
        private readonly int corePoolSize;
        private readonly LinkedBlockingQueue queue;
        private int threads;

        /// <summary>An executor over the queue; the keep-alive applies only to threads above the core size.</summary>
        public ThreadPoolExecutor(int corePoolSize, int maximumPoolSize, long keepAliveTime, TimeUnit unit, IBlockingQueue workQueue)
        {
            this.corePoolSize = corePoolSize;
            queue = (LinkedBlockingQueue)workQueue;
        }

        /// <summary>Queues the task; throws RejectedExecutionException when the queue is full.</summary>
        public void Submit(Java.Lang.IRunnable task)
        {
            if (!queue.Items.TryAdd(task)) throw new RejectedExecutionException("Task rejected: queue full");
            if (Interlocked.Increment(ref threads) <= corePoolSize)
            {
                new Thread(Work) { IsBackground = true, Name = "pool-thread" }.Start();
            }
            else
            {
                Interlocked.Decrement(ref threads);
            }
        }

        private void Work()
        {
            foreach (var task in queue.Items.GetConsumingEnumerable())
            {
                try
                {
                    task.Run();
                }
                catch (Exception)
                {
                    // Held by the task's Future, which nobody reads.
                }
            }
        }

        /// <summary>Takes no new tasks; the threads run what is queued and end.</summary>
        public void Shutdown() => queue.Items.CompleteAdding();
    }
}

namespace Java.Util.Concurrent.Atomic
{
    /// <summary>java.util.concurrent.atomic.AtomicBoolean; here only so that the namespace a using names exists.</summary>
    public sealed class AtomicBoolean : Java.Lang.Object
    {
    }
}
