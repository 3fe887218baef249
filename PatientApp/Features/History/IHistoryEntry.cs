/*
 * Common shape for history records: id, offset timestamp, status, profile number and sync flag.
 */
using System;

namespace PatientApp.Features.History
{
    public interface IHistoryEntry
    {
        string Id { get; set; }
        DateTimeOffset Timestamp { get; set; }
        HistoryStatus Status { get; set; }
        int ProfileId { get; set; }
        bool IsSynchedWithAzure { get; set; }
    }
}
