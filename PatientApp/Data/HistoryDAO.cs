/*
 * Keeps the history entries as one list in the encrypted store of its Properties base. Each method
 * holds the lock on this DAO while it reads or changes the list, and each method that changes it
 * calls Save, which writes the whole list. Entries are matched by their Id string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cytebex.Services.Platform.Data;
using Newtonsoft.Json.Linq;
using PatientApp.Features.History;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="HistoryEntry"/>. Every change is
    /// saved at once.
    /// </summary>
    public class HistoryDAO : Properties<List<HistoryEntry>>, IHistoryDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "HistoryData";

        /// <inheritdoc/>
        public IEnumerable<IHistoryEntry> AddAll(IEnumerable<HistoryEntry> historyEntries)
        {
            lock (this)
            {
                // The entries keep their ids; an entry with a known id replaces the stored one.
                var added = historyEntries.ToList();
                // Stored ids a, b plus added b, c give a, b, c, with the new b moved to the end;
                // duplicate ids within the added entries are all kept.
                NewObject.RemoveAll(entry => added.Any(newEntry => newEntry.Id == entry.Id));
                NewObject.AddRange(added);
                Save();
                return added;
            }
        }

        /// <inheritdoc/>
        public IHistoryEntry Add(int profileId, DateTimeOffset dtOffSet, HistoryStatus status)
        {
            lock (this)
            {
                // A fresh Guid string gives the new entry an id of its own.
                var entry = new HistoryEntry { Id = Guid.NewGuid().ToString(), Timestamp = dtOffSet, ProfileId = profileId, Status = status };
                NewObject.Add(entry);
                Save();
                return entry;
            }
        }

        /// <inheritdoc/>
        public List<IHistoryEntry> GetAll()
        {
            lock (this)
            {
                // The list is a copy, so callers can enumerate it after the lock is released; the
                // entries are the stored objects.
                return new List<IHistoryEntry>(NewObject);
            }
        }

        /// <inheritdoc/>
        public IHistoryEntry Get(string id)
        {
            lock (this)
            {
                // Null when no entry has this id.
                return NewObject.FirstOrDefault(entry => entry.Id == id);
            }
        }

        /// <inheritdoc/>
        public void DeleteAll()
        {
            lock (this)
            {
                NewObject.Clear();
                Save();
            }
        }

        /// <inheritdoc/>
        public void Delete(string id)
        {
            lock (this)
            {
                // An unknown id removes nothing, but the list is still saved.
                NewObject.RemoveAll(entry => entry.Id == id);
                Save();
            }
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            lock (this)
            {
                var sb = $"{GetType()}=";

                foreach (var entry in NewObject)
                {
                    // The JSON objects follow each other with no separator.
                    sb += $"{JObject.FromObject(entry)}";
                }

                return sb;
            }
        }
    }
}
