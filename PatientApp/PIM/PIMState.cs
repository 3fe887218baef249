/*
 * Bit flags for app status conditions, held in a long so several can be set at once.
 */
using System;

namespace PatientApp.PIM
{
    [Flags]
    public enum PIMState : long
    {
        /// <summary>
        /// Each member is a distinct single bit, so OR combines them; for example,
        /// CheckingCardiacMonitor | OutOfSpaceError is 0x0003. No member is zero.
        /// </summary>
        CheckingCardiacMonitor = 0x0001,
        OutOfSpaceError = 0x0002,
        IMDConnectionProblem = 0x0004,
        MerlinDotNetUploadError = 0x0008,
        MaxUploadsConditionCleared = 0x0010
        ,ScheduledFollowUpReminder = 0x0020
        ,ScheduledFollowUpSuccessfulDay1 = 0x0040
        ,WelcomeDeviceChecksEnabled = 0x0080
        ,WelcomeFollowUpOnly = 0x0100
        ,WelcomeNoScheduledEvents = 0x0200
        ,ScheduledFollowUpSuccessfulDay2_29 = 0x0400
        ,WelcomeActivatorOnly = 0x0800
        ,ActivatorOnly = 0x1000
        ,DeviceCheckSuccessfulFollowUp = 0x2000
        ,DeviceCheckSuccessful = 0x4000
    }
}
