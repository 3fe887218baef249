/*
 * Formats DateTime and DateTimeOffset values as text, either in the invariant culture for stable
 * output or in the current culture for users. The Format constants are composite format strings
 * with a {0:...} placeholder, so they work only through string.Format and not as a ToString
 * pattern. FormatTimeForDisplay reads the 12- or 24-hour choice from configuration through
 * ServiceUtil, so ServiceUtil.Init must have run before it is called.
 */
using System;
using System.Globalization;

using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class DateExtensions
{
    public const string FormatDateLong = "{0:MMM d, yyyy}"; // Jun 2, 2021
    public const string FormatDateShort = "{0:d}"; // 6/2/2021
    public const string FormatDateTimeShort = "{0:g}"; // 6/2/2021 3:31 PM
    public const string FormatYearMonDay = "{0:yyyy-MM-dd}"; // 2021-06-02
    public const string FormatTime = "{0:h:mm tt}"; // 3:31 PM
    public const string FormatTime24Hr = "{0:H:mm}"; // 15:31
    private const string TimestampFormat = "{0:yyyy-MM-dd HH:mm:ss}"; // 2021-06-02 15:31:18

    public static string Format(this DateTimeOffset dateTimeOffset, string format = FormatDateTimeShort)
    {
        // The DateTime property drops the offset and keeps the clock time as stored, with no
        // conversion to UTC or local time.
        return string.Format(CultureInfo.InvariantCulture, format, dateTimeOffset.DateTime);
    }

    public static string FormatUtc(this DateTimeOffset dateTimeOffset, string format = FormatDateTimeShort)
    {
        return string.Format(CultureInfo.InvariantCulture, format, dateTimeOffset.UtcDateTime);
    }

    public static string FormatForDisplay(this DateTimeOffset dateTimeOffset, string format = FormatDateTimeShort)
    {
        // Converts to the machine's local time first, then formats with the UI culture.
        return string.Format(CultureInfo.CurrentUICulture, format, dateTimeOffset.ToLocalTime());
    }

    public static string Format(this DateTime dateTime, string format = FormatDateTimeShort)
    {
        return string.Format(CultureInfo.InvariantCulture, format, dateTime);
    }

    public static string FormatUtc(this DateTime dateTime, string format = FormatDateTimeShort)
    {
        // ToUniversalTime treats a DateTime of Unspecified kind as local time.
        return string.Format(CultureInfo.InvariantCulture, format, dateTime.ToUniversalTime());
    }

    public static string FormatForDisplay(this DateTime dateTime, string format = FormatDateTimeShort)
    {
        // Uses CurrentCulture, while the DateTimeOffset overload uses CurrentUICulture.
        return string.Format(CultureInfo.CurrentCulture, format, dateTime);
    }

    public static string FormatDateForDisplay(this DateTimeOffset dateTimeOffset)
    {
        return dateTimeOffset.LocalDateTime.ToShortDateString();
    }

    public static string FormatTimeForDisplay(this DateTimeOffset dateTimeOffset)
    {
        if (ServiceUtil.Get<IConfiguration>().Is24HourFormat())
        {
            // Formats the stored clock time without converting it to local time, and the pattern
            // resolves with the current culture.
            return dateTimeOffset.DateTime.ToString("HH:mm");
        }
        else
        {
            return dateTimeOffset.DateTime.ToString("h:mm tt");
        }
    }

    /// <summary>   Formats for end user display.</summary>
    public static string FormatDateTimeForDisplay(this DateTimeOffset dateTimeOffset)
    {
        return $"{dateTimeOffset.FormatDateForDisplay()} {dateTimeOffset.FormatTimeForDisplay()}";
    }

    /// <summary>   Formats the DateTimeOffset for log files, which is typically more detailed
    ///             than what we might show in the UI.</summary>
    public static string LogFormat(this DateTimeOffset dateTimeOffset)
    {
        // The offset is not written, so two values with the same clock time but different offsets
        // log alike.
        return string.Format(CultureInfo.InvariantCulture, TimestampFormat, dateTimeOffset);
    }
}
