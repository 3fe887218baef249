namespace DordaTec
{
    /// <summary>
    /// Scan type.
    /// </summary>
    public enum ScanOptions
    {
        /// <summary>
        /// Perform scanning continuously until stopped via API.
        /// </summary>
        CONTINOUS_SCAN = 0,

        /// <summary>
        /// Perform scanning normally.
        /// </summary>
        NORMAL_SCAN
    };
}
