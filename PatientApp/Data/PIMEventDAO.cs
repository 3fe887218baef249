/*
 * Keeps a persisted list of scheduled PIM events, each identified by its integer Id. Create builds
 * an event without storing it. Both Add overloads store a fresh copy after dropping any event with
 * the same Id, then save the list. Remove and DeleteAll also persist their changes. GetAll returns
 * a sorted copy, so callers never touch the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json.Linq;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="PIMEventData"/>
    /// </summary>
    public class PIMEventDAO : Properties<List<PIMEventData>>, IPIMEventDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "PIMEventData";

        /// <inheritdoc/>
        public IPIMEventData Create(int id, long scheduled, TimeSpan offset, bool repeating = false)
        {
            // Builds a detached event with Retry cleared; nothing is added to the list or saved.
            return new PIMEventData() { Id = id, Scheduled = scheduled, Offset = offset, Retry = false, Repeating = repeating };
        }

        /// <inheritdoc/>
        public IPIMEventData Add(IPIMEventData eventData)
        {
            // Copies the caller's fields into a new PIMEventData, so the stored item is not the
            // object that was passed in.
            var newEventData = new PIMEventData() { Id = eventData.Id, Scheduled = eventData.Scheduled, Offset = eventData.Offset, Retry = eventData.Retry, Repeating = eventData.Repeating };
            // Dropping the old Id first keeps Ids unique. Remove already saves once, and the Save
            // below persists the list again with the new event included.
            Remove(eventData.Id);
            NewObject.Add(newEventData);
            Save();
            return newEventData;
        }

        /// <inheritdoc/>
        public IPIMEventData Add(int id, long scheduled, TimeSpan offset, bool repeating = false)
        {
            var newEventData = new PIMEventData() { Id = id, Scheduled = scheduled, Offset = offset, Retry = false, Repeating = repeating };
            // Same replace-then-store order as the other overload, so a repeated Id replaces the
            // earlier event instead of duplicating it.
            Remove(id);
            NewObject.Add(newEventData);
            Save();
            return newEventData;
        }

        /// <inheritdoc/>
        public IEnumerable<IPIMEventData> GetAll()
        {
            var tmp = new List<IPIMEventData>(NewObject);
            // Orders by Scheduled, earliest first. List.Sort is not stable, so events with equal
            // Scheduled values may come back in any order.
            tmp.Sort(Comparer<IPIMEventData>.Create((x, y) => x.Scheduled.CompareTo(y.Scheduled)));
            return tmp;
        }

        /// <inheritdoc/>
        public IPIMEventData Get(int id)
        {
            // Returns null when no event has this Id.
            return NewObject.FirstOrDefault(i => i.Id == id);
        }

        /// <inheritdoc/>
        public IPIMEventData Remove(int id)
        {
            // The first match is taken before removal so it can be returned; it is null if none
            // exists.
            var obj = NewObject.FirstOrDefault(i => i.Id == id);
            // More than one removal means the list held duplicate Ids, which is only logged.
            if (NewObject.RemoveAll(i => i.Id == id) > 1)
            {
                Log.Debug(LogEnum.PIM_DUPLICATE_EVENT_ID, null, nameof(Remove), sourceFilePath: null, sourceLineNumber: 0, id);
            }

            // Saves even when nothing was removed.
            Save();
            return obj;
        }

        /// <inheritdoc/>
        public Task DeleteAll()
        {
            while (NewObject.Count > 0)
            {
                var eventData = NewObject.FirstOrDefault(i => i.Id == NewObject.First().Id);
                NewObject.Remove(eventData);
            }

            return SaveAsync();
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            lock (this)
            {
                var sb = $"{GetType()}=";

                // Goes through GetAll, so the JSON objects appear in Scheduled order.
                foreach (var eventData in GetAll())
                {
                    var json = JObject.FromObject(eventData);
                    sb += $"{json}";
                }

                return sb;
            }
        }
    }
}
