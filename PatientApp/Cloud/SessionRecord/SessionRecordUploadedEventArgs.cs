/*
 * Event data naming an uploaded session record by id, with a timestamp, both fixed at
 * construction.
 */
using System;

namespace PatientApp.Cloud.SessionRecord
{
    public class SessionRecordUploadedEventArgs : EventArgs
    {
        public SessionRecordUploadedEventArgs(string recordId, DateTimeOffset timestamp)
        {
            RecordId = recordId;
            Timestamp = timestamp;
        }

        public string RecordId { get; }

        public DateTimeOffset Timestamp { get; }
    }
}
