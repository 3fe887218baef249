/*
 * Formats ushort values as uppercase hexadecimal with invariant culture.
 */
using System.Globalization;

namespace Cytebex.Services.Platform.Common.Extensions
{
    public static class UshortExtensions
    {
        public static string AsHexString(this ushort value)
        {
            // X2 sets a minimum, not a maximum: 10 gives "0A", 4660 gives "1234".
            return value.ToString("X2", CultureInfo.InvariantCulture);
        }
        
        public static string AsUnpaddedHexString(this ushort value)
        {
            // No padding: 10 gives "A".
            return value.ToString("X", CultureInfo.InvariantCulture);
        }
    }

}
