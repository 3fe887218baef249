/*
 * Runs commands one at a time on a single background thread: callers add them through
 * QueueCmdForExecution, and after Start the thread executes them in the order they were added.
 */
using System.Collections.Concurrent;

namespace DordaTec
{
    using System.Threading;

    /// <summary>
    /// CmdProcessor
    /// </summary>
    internal static class CmdProcessor
    {
        /// <summary>
        /// Start
        /// </summary>
        internal static void Start()
        {
            active = true;
            // Call Start only once, because Thread.Start throws on a thread that has already
            // started.
            cmdThread.Start();
        }

        /// <summary>
        /// Run
        /// </summary>
        private static void Run()
        {
            while (active)
            {
                // GetConsumingEnumerable waits while the queue is empty, and the loop only ends
                // once adding is completed, so active is rarely rechecked.
                foreach (Command cmd in cmdQueue.GetConsumingEnumerable())
                {
                    cmd.execute();
                }
            }
        }

        /// <summary>
        /// cmdQueue
        /// </summary>
        private static BlockingCollection<Command> cmdQueue = new BlockingCollection<Command>(20);

        /// <summary>
        /// active
        /// </summary>
        private static bool active = false;

        /// <summary>
        /// lock
        /// </summary>
        private static object padlock = new object();

        /// <summary>
        /// cmdThread
        /// </summary>
        private static Thread cmdThread = new Thread(Run) { IsBackground = true };

        /// <summary>
        /// QueueCmd
        /// </summary>
        /// <param name="cmd">Cmd</param>
        internal static void QueueCmdForExecution(Command cmd)
        {
            // Blocks the caller while 20 commands are already waiting.
            cmdQueue.Add(cmd);
        }
    }
}
