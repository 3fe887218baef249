/*
 * Defines a task record holding an id, a schedule time in Unix seconds and an action, plus a
 * shared background service that starts actions without awaiting them.
 */
using System;
using System.Threading;
using Cytebex.Platform.Common.Extensions;

namespace Cytebex.Platform.Background
{
    public class BackgroundTask
    {
        public int Id { get; set; }
        public long Scheduled { get; set; }
        public Action Task { get; set; }

        public BackgroundTask(int id, long scheduled, Action task)
        {
            Id = id;
            Scheduled = scheduled;
            Task = task;
        }

        public BackgroundTask(int id, DateTime scheduled, Action task)
        {
            Id = id;
            // DateTimeOffset applies the local offset to a Local or Unspecified DateTime and zero
            // to a Utc one, then whole seconds since the Unix epoch are stored.
            Scheduled = new DateTimeOffset(scheduled).ToUnixTimeSeconds();
            Task = task;
        }

    }

    public class Background : IBackground
    {
        private static readonly Lazy<IBackground> instance = new Lazy<IBackground>(() => { return new Background(); }, LazyThreadSafetyMode.PublicationOnly);
        public static IBackground SharedInstance { get { return instance.Value; } }

        public void PerformBackgroundSafeTask(Action action, Action expirationHandler = null)
        {            
            // Hands the action to the FireAndForget extension and returns; no result or completion
            // is reported to the caller.
            action.FireAndForget();
        }      
    }
}
