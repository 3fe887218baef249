/*
 * Bundles an id, a scheduled time in Unix seconds and the action to run.
 */
using System;

namespace Cytebex.Services.Platform.Background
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
            // DateTimeOffset treats Local and Unspecified values as local time before converting,
            // and fractional seconds are dropped.
            Scheduled = new DateTimeOffset(scheduled).ToUnixTimeSeconds();
            Task = task;
        }
    }

}
