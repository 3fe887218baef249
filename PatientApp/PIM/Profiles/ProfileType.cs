/*
 * Integer codes identifying profile types, kept as int constants so they work as plain ints,
 * including in switch cases, without casts.
 */
namespace PatientApp.PIM.Profiles
{
    public static class ProfileType
    {
        public const int System = 100;
        public const int ScheduledFollowUp = 200;
        public const int ScheduledDeviceCheck = 210;
        public const int UnscheduledFollowUp = 220;
        public const int DirectAlertsProgramming = 230;
        public const int ParameterSync = 240;
        public const int ClinicianInitiatedFollowUp = 250;
        public const int PatientInitiatedFollowUp = 260;
        public const int DevMed = 270;
        public const int DualPatientNotifier = 280;
        public const int Clinic = 330;
        public const int Notification = 340;
		/// <summary>
		/// Codes are not in numeric order: Maintenance, 300, sits between 340 and 310. All fifteen
		/// values are distinct.
		/// </summary>
		public const int Maintenance = 300;
        public const int HeartBeat = 310;
        public const int DirectAlertScript = 840;
    }
}
