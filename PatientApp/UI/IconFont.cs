/*
 * Glyph strings for an icon font; each constant is one Unicode private-use character, so it shows
 * the intended icon only when drawn with that font.
 */
namespace PatientApp.UI
{
	public static class IconFont
	{
        /// <summary>
        /// As const fields, these values are copied into calling assemblies at compile time, so
        /// changing one needs those assemblies rebuilt.
        /// </summary>
        public const string BackArrow = "\ue90a";
        public const string Battery = "\ue90d";
        public const string Checkmark = "\ue945";
        public const string HelpAndSupportIcon = "\ue91a";
        public const string HistoryIcon = "\ue91d";
        public const string HistoryScheduled = "\ue91b";
        public const string HistoryPatientInitiated = "\ue91c";
        public const string ManualTransmissionIcon = "\ue925";
        public const string MyHeartDeviceIcon = "\ue918";
        public const string MyHeartDeviceNoticeIcon = "\ue91e";
        public const string NextArrow = "\ue938";
        public const string SendingError = "\ue929";
        public const string SetupComplete = "\ue948";
        public const string Warning = "\ue937";
        public const string HistoryDualPatientNotifier = "\ue949";
    }
}
