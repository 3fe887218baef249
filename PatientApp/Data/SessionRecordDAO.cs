/*
 * Keeps a persisted list of session record entries, identified by RecordId; every public member
 * except ToString takes a lock on this instance. GetAllPendingSessionRecordEntries picks the
 * entries to send: ready entries never sent, or last sent longer ago than the receipt timeout from
 * remote configuration. Lookups and deletions match RecordId with an exact, culture-invariant
 * comparison, and the list-returning methods return copies.
 */
using System;
using System.Collections.Generic;
using Cytebex.Services.Platform.Data;
using Newtonsoft.Json.Linq;
using PatientApp.Cloud.SessionRecord;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="SessionRecordEntry"/>
    /// </summary>
    public class SessionRecordDAO : Properties<List<SessionRecordEntry>>, ISessionRecordDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "SessionRecordDAO";

        /// <inheritdoc/>
        public void DeleteAll()
        {
            lock (this)
            {
                NewObject.Clear();
            }
        }

        /// <inheritdoc/>
        public bool DeleteSessionRecordEntry(string recordId)
        {
            lock (this)
            {
                // Find yields null when nothing matches, and Remove(null) then returns false, so
                // an unknown id reports false.
                var entryToDelete = NewObject.Find(entry => entry.RecordId.Equals(recordId, StringComparison.InvariantCulture));
                return NewObject.Remove(entryToDelete);
            }
        }

        /// <inheritdoc/>
        public IEnumerable<SessionRecordEntry> GetAllPendingSessionRecordEntries()
        {
            lock (this)
            {
                // The timeout in hours comes from remote configuration and defaults to 24 when it
                // is not set.
                var sessionRecordReceiptTimeoutHours = (Repository.Get<IRemoteConfigDAO>().RemoteConfigData.SessionRecordReceiptTimeout != null)
                     ? Repository.Get<IRemoteConfigDAO>().RemoteConfigData.SessionRecordReceiptTimeout
                     : 24;

                // FindAll returns a new list, so the result is a snapshot taken under the lock.
                return NewObject.FindAll(entry =>
                {
                    // Entries not marked ReadyToSend are never pending, whatever their timestamp.
                    if (entry.ReadyToSend)
                    {
                        if (entry.LastSentTimestamp != null)
                        {
                            var now = DateTimeOffset.UtcNow;
                            // The elapsed time must strictly exceed the timeout. With the default
                            // of 24 hours, an entry last sent 25 hours ago is pending again, while
                            // one sent 23 hours ago is not.
                            return (now.Subtract(entry.LastSentTimestamp.Value) > TimeSpan.FromHours((double)sessionRecordReceiptTimeoutHours));
                        }
                        else
                        {
                            // This is a brand new session, never sent before.
                            return true;
                        }
                    }
                    else
                    {
                        return false;
                    }
                });
            }
        }

        /// <inheritdoc/>
        public IEnumerable<SessionRecordEntry> GetAllSessionRecordEntries()
        {
            lock (this)
            {
                var all = new List<SessionRecordEntry>();

                // Copying into a new list lets callers enumerate the result after the lock is
                // released.
                all.AddRange(NewObject);

                return all;
            }
        }

        /// <inheritdoc/>
        public SessionRecordEntry GetSessionRecordEntry(string recordId)
        {
            lock (this)
            {
                // Returns the first matching entry, or null if there is none.
                return NewObject.Find(entry => entry.RecordId.Equals(recordId, StringComparison.InvariantCulture));
            }
        }

        /// <inheritdoc/>
        public void Insert(SessionRecordEntry entry)
        {
            // A re-inserted entry ends up at the end of the list, because the old one is removed
            // rather than replaced in place.
            lock (this)
            {
                // Remove an existing entry with matching data, if one exists.
                NewObject.Remove(entry);

                // Then add the new entry.
                NewObject.Add(entry);
            }
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            var sb = $"{GetType()}=";

            // The lock is taken inside GetAllSessionRecordEntries, and the text is built from the
            // copy it returns.
            foreach (var entry in GetAllSessionRecordEntries())
            {
                var json = JObject.FromObject(entry);
                sb += $"{json}";
            }

            return sb;
        }
    }
}
