namespace DordaTec
{
    /// <summary>
    /// Byte-backed with values 0 to 2 in declaration order; Unknown is 0, the default value.
    /// </summary>
    public enum FirmwareApplicationType : byte
    {
        /// <summary>
        /// Unknown firmware application type.
        /// </summary>
        Unknown,

        /// <summary>
        /// Juno Service.
        /// </summary>
        JunoService,

        /// <summary>
        /// Juno Therapy.
        /// </summary>
        JunoTherapy
    }
}
