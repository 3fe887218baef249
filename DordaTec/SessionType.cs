namespace DordaTec
{
    /// <summary>
    /// Session types.
    /// </summary>
    internal enum SessionType : byte
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// High.
        /// </summary>
        High = 0x10,
        
        /// <summary>
        /// Medium.
        /// </summary>
        Medium = 0x20,

        /// <summary>
        /// Low.
        /// </summary>
        Low = 0x30
    };
}
