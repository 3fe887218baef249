/*
 * Converts strings in several ways: localization lookup with optional format arguments, UTF-8 and
 * Base64 decoding to bytes, hex and number parsing, and trimming the weekday from
 * culture-formatted dates. Localize depends on the static LocalizedStrings table, which must be
 * assigned before use; while it is null, every label falls back. The Base64 and hex decoders are
 * the counterparts of the encoders in ByteArrayExtensions, and they return null for null input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Localize;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Shared by all callers, so assigning it changes the table for every later Localize call.
    /// </summary>
    public static LocalizedResources LocalizedStrings { get; set; }

    public static string Localize(this string label, string fallback = null)
    {
        // When the lookup yields null, this falls back first to the given fallback and then to the
        // label itself.
        string localizedLabel = LocalizedStrings?[label] ?? fallback ?? label;
        if (localizedLabel != null && localizedLabel.Contains(label))
        {
            Log.Error(LogEnum.GE000, null, "Localize", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\Extensions\\StringExtensions.cs", 33, "Could not find localized string for label " + label);
        }
        // The translation source does not allow entering the newline character, so line breaks are encoded as <br /> tags
        return localizedLabel?.Replace("<br />", "\n").Replace("<br/>", "\n");
    }

    /// <summary>
    /// A call without format arguments binds to the first overload, because C# prefers a method
    /// that applies without expanding params. For example, a localized "{0} of {1}" with args 2 and
    /// 5 gives "2 of 5".
    /// </summary>
    public static string Localize(this string label, string fallback = null, params object[] args)
    {
        return string.Format(label.Localize(fallback), args);
    }

    public static byte[] Utf8Encode(this string stringParam)
    {
        if (stringParam == null) return null;

        return Encoding.UTF8.GetBytes(stringParam);
    }

    public static byte[] Base64Decode(this string stringParam)
    {
        if (stringParam == null) return null;

        return Convert.FromBase64String(stringParam);
    }

    public static byte[] Base64UrlSafeDecode(this string stringParam)
    {
        if (stringParam == null) return null;

        // Reverses the URL-safe alphabet: '_' goes back to '/' and '-' back to '+'.
        var charList = new List<char>(stringParam.ToCharArray());
        for (var i = 0; i < charList.Count; i++)
        {
            if (charList[i] == '_')
            {
                charList[i] = '/';
            }
            else if (charList[i] == '-')
            {
                charList[i] = '+';
            }
        }

        // Restores the padding that URL-safe encoders may strip. "AQ" (length 2) becomes "AQ=="
        // and decodes to the single byte 0x01, and "AQI" becomes "AQI=" and decodes to 0x01 0x02.
        // Lengths that are a multiple of 4 are left alone.
        switch (stringParam.Length % 4)
        {
            case 2:
                charList.Add('=');
                charList.Add('=');
                break;

            case 3:
                charList.Add('=');
                break;
        }

        var dataChars = charList.ToArray();
        return Convert.FromBase64CharArray(dataChars, 0, dataChars.Length);
    }

    public static byte HexStringAsByte(this string hexString)
    {
        // For example, "0xA" becomes "A", is then left-padded to "0A", and parses as 10.
        if (hexString.StartsWith("0x", StringComparison.Ordinal))
        {
            hexString = hexString.Substring(2);
        }

        if (hexString.Length % 2 != 0)
        {
            hexString = "0" + hexString;
        }

        return Convert.ToByte(hexString, 16);
    }

    public static byte[] HexStringAsByteArray(this string hexString)
    {
        if (hexString == null) return null;

        // Separators are stripped before the prefix check, so "0x12 34" and "0x12-34" both give
        // 0x12 0x34.
        hexString = hexString.Replace(" ", "").Replace("-", "").Replace("_", "");
        if (hexString.StartsWith("0x", StringComparison.Ordinal))
        {
            hexString = hexString.Substring(2);
        }

        if (hexString.Length % 2 != 0)
        {
            // An odd digit count gets a leading zero, so "123" becomes "0123" and yields 0x01
            // 0x23.
            hexString = "0" + hexString;
        }

        var numberChars = hexString.Length;
        var bytes = new byte[numberChars / 2];
        for (var i = 0; i < numberChars; i += 2)
        {
            // Each pair of characters becomes one byte, stored at half the pair's index.
            bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
        }

        return bytes;
    }

    public static ushort ToUshort(this string stringParam)
    {
        // Only a lowercase "0x" prefix selects hex. "0x1F" gives 31 through Convert, which accepts
        // the prefix itself, while "0X1F" goes to the decimal parser.
        if (stringParam.StartsWith("0x", StringComparison.Ordinal))
        {
            return Convert.ToUInt16(stringParam, 16);
        }
        else
        {
            // Make sure you insert valid string representation of a number.
            // For the invalid data could throw an exception. This is by design.
            return ushort.Parse(stringParam, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }

    public static byte ToByte(this string value)
    {
        // Uses the same split as ToUshort: "0xFF" and "255" both give 255, and any value above 255
        // throws an OverflowException.
        if (value.StartsWith("0x", StringComparison.Ordinal))
        {
            return Convert.ToByte(value, 16);
        }
        else
        {
            return byte.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }

    public static string RemoveLineBreaks(this string s)
    {
        // Removes only '\n', so the '\r' of a "\r\n" pair stays in the string.
        return s.Replace("\n", string.Empty);
    }

    public static string RemoveDayOfTheWeek(this string formattedDate, bool removeTrailingPeriod = false)
    {
        // The UI culture's long date pattern decides whether the weekday appears and on which
        // side.
        var currentUiCulture = CultureInfo.CurrentUICulture.DateTimeFormat;

        // If there is no day of the week then nothing to do
        if (formattedDate == null || !currentUiCulture.LongDatePattern.Contains("dddd")) return formattedDate;

        // Remove day of the week portion of the string
        if (currentUiCulture.LongDatePattern.StartsWith("dddd", StringComparison.InvariantCulture))
        {
            // Drops everything up to the first space, so "Tuesday, Jan 30" becomes "Jan 30". With
            // no space, IndexOf gives -1 and the whole string is kept.
            formattedDate = formattedDate.Substring(formattedDate.IndexOf(' ') + 1);
        }
        else // Remove String between last space and end => Jan 30, Tuesday => Jan 30
        {
            var lastSpace = formattedDate.LastIndexOf(' ');
            if (lastSpace < 0) return formattedDate;
            formattedDate = formattedDate.Substring(0, lastSpace);
            // A weekday that came after a comma leaves that comma at the end, and it is removed
            // here.
            if (formattedDate.Last() == ',')
            {
                formattedDate = formattedDate.Substring(0, formattedDate.Length - 1);
            }

            // The period is trimmed only on this branch, for patterns where the weekday comes
            // last.
            if (removeTrailingPeriod && formattedDate.Last() == '.')
            {
                formattedDate = formattedDate.Substring(0, formattedDate.Length - 1);
            }
        }

        return formattedDate;
    }
}
