/*
 * Shape of a scheduled event record: id, scheduled time, offset, and retry and repeat flags.
 */
using System;

namespace PatientApp.PIM.Data
{
    public interface IPIMEventData
    {
        int Id { get; set; }
        long Scheduled { get; set; }
        TimeSpan Offset { get; set; }
        bool Retry { get; set; }
        bool Repeating { get; set; }
    }
}
