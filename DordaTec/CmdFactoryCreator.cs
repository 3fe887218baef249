namespace DordaTec
{
    /// <summary>
    /// CmdFactoryCreator
    /// </summary>
    internal static class CmdFactoryCreator
    {
        /// <summary>
        /// CmdFactory
        /// </summary>
        private static ICmdFactory cmdFactory;

        /// <summary>
        /// CmdFactory
        /// </summary>
        internal static ICmdFactory CmdFactory
        {
            // Returns null until something assigns a factory; callers must set it before first
            // use.
            get { return cmdFactory; }
            set { cmdFactory = value; }
        }
    }
}
