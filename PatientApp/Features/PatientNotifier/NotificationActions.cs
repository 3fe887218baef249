using PatientApp.PIM.Profiles;

namespace PatientApp.Features.PatientNotifier
{
    /// <summary>
    /// The history profile ids of what the patient does with a notification.
    /// </summary>
    public static class NotificationActions
    {
        /// <summary>
        /// The patient acknowledged the patient notifier; the history shows it as a patient
        /// notifier entry.
        /// </summary>
        public const int AcknowledgePatientNotifier = ProfileType.DualPatientNotifier;
    }
}
