/*
 * Holds the shared logging settings: paired app and Bluetooth keys for settings, default log count
 * and size caps, category labels, a test tag and the timestamp format.
 */
namespace Cytebex.Services.Platform.Logging;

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
    /// <summary>
    /// 1048576 is 1024 × 1024 bytes, so each default size cap is one mebibyte.
    /// </summary>
    public const long DefaultMaxLogSizeApp = 1048576; // 1MB
    public const long DefaultMaxLogSizeBleE = 1048576; // 1MB

    public const string APP = "app";
    public const string BLUETOOTH = "bluetooth";
    public const string TEST = "test";
    public const string INIT = "init";

    public const string TestTag = "TEST_POINT";

    public const string EmptyString = "";
    /// <summary>
    /// This gives a 24-hour clock, and 'fff' adds three digits of milliseconds.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
}
