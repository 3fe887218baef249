using System.Globalization;

namespace Cytebex.Services.Platform.Common.Extensions;

/// <summary>   Int (32bit Integer) extension methods.</summary>
public static class IntExtensions
{
    /// <summary>   Represent 32bit int as Hex string,</summary>
    /// <returns>   Hex string with two digits.</returns>
    public static string AsHexString(this int value)
    {
        // X2 is only a minimum width. For example, 255 gives "FF", 4096 gives "1000", and -1 gives
        // "FFFFFFFF".
        return value.ToString("X2", CultureInfo.InvariantCulture);
    }
}
