/*
 * Declares the mutable PIM state: recent device-interaction results, a connection-problem
 * notification flag, retry attempt bookkeeping, and maps for script sequences and profile updates.
 */
using System;
using System.Collections.Generic;

namespace PatientApp.PIM.Data
{
    public interface IPimData
    {
        long MostRecentSuccessfulDeviceInteractionTimestamp { get; set; }
        bool MostRecentDeviceInteractionStatus { get; set; }
        bool DeviceConnectionProblemNotificationScheduled { get; set; }
        DateTime LastSuccessfulLog { get; set; }
        int AttemptCount { get; set; }
        /// <summary>
        /// Nullable, so it can hold no delay at all.
        /// </summary>
        DateTimeOffset? AttemptDelayTimestamp { get; set; }

        Dictionary<string, IEnumerable<string>> ScriptSequenceMap { get; set; }
        Dictionary<int, long> ProfileUpdateMap { get; set; }
    }
}
