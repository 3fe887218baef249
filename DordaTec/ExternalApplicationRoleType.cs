namespace DordaTec
{
    /// <summary>
    /// Byte-backed, so the numeric values are fixed by declaration order starting at 0; new roles
    /// belong at the end.
    /// </summary>
    public enum ExternalApplicationRoleType : byte
    {
        /// <summary>
        /// Unknown application role.
        /// </summary>
        Unknown,

        /// <summary>
        /// Maintenance Device.
        /// </summary>
        Maintenance,

        /// <summary>
        /// Clinician Programmer.
        /// </summary>
        ClinicianProgrammer,

        /// <summary>
        /// Patient Controller.
        /// </summary>
        PatientController
    }
}
