/*
 * Persistent store of session record entries looked up by record id, backing the session record
 * upload queue.
 */
using Cytebex.Services.Platform.Data;
using System.Collections.Generic;

namespace PatientApp.Cloud.SessionRecord
{
    public interface ISessionRecordDAO : IPersistantDAO
    {
        void DeleteAll();

        bool DeleteSessionRecordEntry(string recordId);

        /// <summary>
        /// Which entries count as pending is decided by the implementation.
        /// </summary>
        IEnumerable<SessionRecordEntry> GetAllPendingSessionRecordEntries();

        IEnumerable<SessionRecordEntry> GetAllSessionRecordEntries();

        SessionRecordEntry GetSessionRecordEntry(string recordId);

        void Insert(SessionRecordEntry entry);
    }
}
