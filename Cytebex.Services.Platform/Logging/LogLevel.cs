using System;

namespace Cytebex.Services.Platform.Logging
{
    /// <summary>
    /// Each level is a single bit, so levels combine with | and are tested with &amp;.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        /// <summary>
        /// No bit: a logger never writes an entry of this level.
        /// </summary>
        Ignore = 0x00000000,
        Info = 0x00000001,
        Debug = 0x00000002,
        Error = 0x00000004,
        Phi = 0x00000008,
        Verify = 0x00000010,
        Init = 0x00000020,

        /// <summary>
        /// All leaves out Phi, so All is 0x37 and Phi is logged only when added explicitly.
        /// </summary>
        All = Info | Debug | Error | Verify | Init,
        Verbose = All,
        /// <summary>
        /// Drops only Debug: 0x37 &amp; ~0x02 = 0x35, still without Phi.
        /// </summary>
        NonVerbose = All & ~Debug
    }
}
