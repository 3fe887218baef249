using System;

namespace Cytebex.Platform.Logging
{
    /// <summary>
    /// Each level is a single bit, so levels combine with | and are tested with &amp;.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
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

    public static class LoggingConstants
    {
        public const string MaxLogsAppKey = "MAX_LOGS_APP";
        public const string MaxLogsBleKey = "MAX_LOGS_BLE";
        public const string LoggingLevelAppKey = "LOGGING_LEVEL_APP";
        public const string LoggingLevelBleKey = "LOGGING_LEVEL_BLE";
        public const string IsEncryptedAppKey = "IS_ENCRYPTED_APP";
        public const string IsEncryptedBleKey = "IS_ENCRYPTED_BLE";
        public const string MaxLogSizeAppKey = "MAX_LOG_SIZE_APP";
        public const string MaxLogSizeBleKey = "MAX_LOG_SIZE_BLE";
        public const int DefaultMaxLogsApp = 50;
        public const int DefaultMaxLogsBle = 50;
        public const long DefaultMaxLogSizeApp = 1048576; //1 Mib
        public const long DefaultMaxLogSizeBleE = 1048576;  //1 Mib
        public const string APP = "app";
        public const string BLUETOOTH = "bluetooth";
        public const string TEST = "test";
        public const string INIT = "init";
        public const string TestTag = "TEST_POINT";
        public const string EmptyString = "";
        /// <summary>
        /// HH is 24-hour and fff adds milliseconds.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string LOGPAYLOADNAME = "payload";
    }
}
