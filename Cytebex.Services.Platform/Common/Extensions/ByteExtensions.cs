using System.Globalization;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class ByteExtensions
{
    /// <summary>   Represent Hex string.</summary>
    /// <param name="withPrefix">   True with prefix.</param>
    /// <returns>   Hex string representation.</returns>
    public static string AsHexString(this byte value, bool withPrefix = false)
    {
        // For example, 10 gives "0A", or "0x0A" with the prefix.
        var hex = value.ToString("X2", CultureInfo.InvariantCulture);
        if (withPrefix)
        {
            hex = "0x" + hex;
        }
        return hex;
    }
}
