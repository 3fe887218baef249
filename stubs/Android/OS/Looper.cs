// Stands in for Android: Android.OS.Looper and Handler, the main thread's message queue.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// A thread's message queue. The main looper is the app's UI thread: lifecycle calls,
    /// broadcasts and permission results run on it, one at a time. The host makes its own thread the
    /// main thread with PrepareMainLooper then Loop; if nobody does before the main looper is
    /// needed, a thread of its own is started for it.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        private static Looper main;
        [ThreadStatic] private static Looper current;
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        private Looper() { Thread = Thread.CurrentThread; }

        /// <summary>The thread the looper runs on.</summary>
        public Thread Thread { get; }

        /// <summary>True on the looper's own thread.</summary>
        public bool IsCurrentThread => Thread == Thread.CurrentThread;

        /// <summary>The looper of the calling thread, or null.</summary>
        public static Looper MyLooper() => current;

        /// <summary>The main thread's looper.</summary>
        public static Looper MainLooper
        {
            get
            {
                lock (typeof(Looper))
                {
                    if (main == null)
                    {
                        using var ready = new ManualResetEventSlim();
                        var thread = new Thread(() => { MakeMain(); ready.Set(); Loop(); }) { IsBackground = true, Name = "main" };
                        thread.Start();
                        ready.Wait();
                    }
                    return main;
                }
            }
        }

        /// <summary>Gives the calling thread a looper.</summary>
        public static void Prepare()
        {
            if (current != null) throw new InvalidOperationException("Only one Looper may be created per thread");
            current = new Looper();
        }

        /// <summary>Makes the calling thread the main thread; async code resumed there stays there.</summary>
        public static void PrepareMainLooper()
        {
            lock (typeof(Looper))
            {
                if (main != null) throw new InvalidOperationException("The main Looper has already been prepared.");
                MakeMain();
            }
        }

        private static void MakeMain()
        {
            Prepare();
            main = current;
            SynchronizationContext.SetSynchronizationContext(new LooperContext(main));
        }

        /// <summary>Runs the calling thread's queue until Quit. An uncaught exception ends the app, as on Android.</summary>
        public static void Loop()
        {
            var looper = current ?? throw new InvalidOperationException("No Looper; Looper.prepare() wasn't called on this thread.");
            foreach (var message in looper.queue.GetConsumingEnumerable())
            {
                message();
            }
        }

        /// <summary>Ends Loop once the queue is empty of messages already posted.</summary>
        public void Quit() => queue.CompleteAdding();

        internal bool Post(Action action)
        {
            if (queue.IsAddingCompleted) return false;
            queue.Add(action);
            return true;
        }

        /// <summary>A looper on a thread of its own, for the stand-in's binder threads.</summary>
        internal static Looper StartThread(string name)
        {
            Looper looper = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { Prepare(); looper = current; ready.Set(); Loop(); }) { IsBackground = true, Name = name };
            thread.Start();
            ready.Wait();
            return looper;
        }

        private sealed class LooperContext : SynchronizationContext
        {
            private readonly Looper looper;

            public LooperContext(Looper looper) { this.looper = looper; }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                looper.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>Posts work to a looper's thread.</summary>
    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        /// <summary>A handler on the given looper.</summary>
        public Handler(Looper looper) { this.looper = looper; }

        /// <summary>Queues the action; false when the looper has quit.</summary>
        public bool Post(Action action) => looper.Post(action);
    }
}
