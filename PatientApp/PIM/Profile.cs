namespace PatientApp.PIM
{
    public enum Profile
    {
        System = 100,
        // Scheduled Follow-up
        ScheduledFollowUp = 200,
        // Device Check
        ScheduledDeviceCheck = 210,
        // Direct Alerts Programming
        DirectAlertsProgramming = 230,
        /// <summary>
        /// Patient Initiated Follow-Up
        /// </summary>
        PatientInitiatedFollowUp = 260,
        /// <summary>
        /// DevMED - Development's Medical Workflow Profile
        /// </summary>
        DevMED = 270,

        // Scripts
        ScheduledFollowupScript = 800,
        /// <summary>
        /// Each script value is its profile's value plus 600, for example ScheduledFollowUp 200 and
        /// ScheduledFollowupScript 800, or DevMED 270 and DevMEDFollowupScript 870.
        /// </summary>
        DevicecheckScript = 810,
        DirectAlertsProgrammingScript = 830,
        PatientIntiatedProgrammingScript = 860,
        DevMEDFollowupScript = 870,
        /// <summary>
        /// The offset from 890 combines what is cleared: 1 Epis, 2 Diags, 4 Egms, so 897 clears all
        /// three.
        /// </summary>
        EndSessionNoClearing = 890,
        EndSessionClearEpis = 891,
        EndSessionClearDiags = 892,
        EndSessionClearEpisDiags = 893,
        EndSessionClearEgms = 894,
        EndSessionClearEgmsEpis = 895,
        EndSessionClearEgmsDiags = 896,
        EndSessionClearEgmsEpisDiags = 897,
    }
}
