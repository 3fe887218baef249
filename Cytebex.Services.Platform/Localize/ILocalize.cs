/*
 * Reads the current culture and platform locale, and sets the locale from a CultureInfo.
 */
using System.Globalization;

namespace Cytebex.Services.Platform.Localize
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        string PlatformLocale {get;}
        void SetLocale(CultureInfo ci);
    }
}
