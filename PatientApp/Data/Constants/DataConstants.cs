/*
 * Shared string and integer constants for stored data, date formats, file extensions and defaults.
 */
namespace PatientApp.Data.Constants
{
    public static class DataConstants
    {
        public const string NotSet = "NOT_SET";
        public const int Invalid = -1;
        public const string GTIN = "5415067027399";
        public const string AppModelNumber = "APP1000";
        public const string Empty = "";
        public const string Unknown = "Unknown";
        public const string DeviceTypeAndroid = "Android";
        public const string DeviceTypeIOS = "iOS";
        /// <summary>
        /// Custom .NET date patterns: yyyy gives a four-digit year, MM and dd zero-padded month and
        /// day, and HH in the next pattern a 24-hour clock.
        /// </summary>
        public const string DateOfBirthFormat = "yyyy-MM-dd";
        public const string SetUpCompleteDatePattern = "yyyy-MM-dd HH:mm:ss";  //Used by TSM- Don't Change it
        /// <summary>
        /// Extensions are stored without the leading dot.
        /// </summary>
        public const string JsonExt = "json";
        public const string ZipExt = "zip";
        public const int DOBDefaultDay = 1;
        public const int DOBDefaultMonth = 1;
        public const int DOBYearToDecrement = 65;
    }
}
