namespace PatientApp.PIM
{
    /// <summary>
    /// Lists triggers that will reset the count of background connection attempts.
    /// </summary>
    public enum BackgroundConnectionResetTrigger
    {
        /// <summary>
        /// Members have no explicit values, so inserting or reordering them changes the numbers.
        /// </summary>
        ProfileExecutionSuccessful,
        UserInitiated,
        Expired,
        BackgroundToForeground,
    }
}
