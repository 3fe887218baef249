/*
 * Collects the constant setting keys, default limits and fixed tokens used by logging. Each
 * setting comes as a pair, one key for the app log and one for the Bluetooth log, so the two logs
 * can be capped, leveled, encrypted and sized separately.
 */
using System;

namespace Cytebex.Platform.Logging
{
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
        /// Timestamps in this pattern use a 24-hour clock and three-digit milliseconds.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        public const string LOGPAYLOADNAME = "payload";
    }
}
