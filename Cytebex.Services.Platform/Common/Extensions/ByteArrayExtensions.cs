/*
 * Turns byte arrays into text: UTF-8, standard or URL-safe Base64, and lowercase hex.
 * StringExtensions holds the matching decoders.
 */
using System;
using System.Text;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class ByteArrayExtensions
{
    public static string Utf8Decode(this byte[] byteArray)
    {
        return Encoding.UTF8.GetString(byteArray);
    }

    public static string Base64Encode(this byte[] byteArray)
    {
        return Convert.ToBase64String(byteArray);
    }

    public static string Base64UrlSafeEncode(this byte[] byteArray)
    {
        // Swaps '+' and '/' for '-' and '_' but keeps the '=' padding.
        return Convert.ToBase64String(byteArray).Replace('+', '-').Replace('/', '_');
    }

    /// <summary>   Represent Hex string.</summary>
    public static string AsHexString(this byte[] byteArray, string replacementChar = " ")
    {
        // BitConverter gives "0A-FF"; with the default separator this returns "0a ff".
        return BitConverter.ToString(byteArray).Replace("-", replacementChar).ToLowerInvariant();
    }
}
