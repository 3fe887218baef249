/*
 * Reports the current culture and platform locale and sets the app's locale.
 */
using System.Globalization;

namespace Cytebex.Platform.Localize
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        string PlatformLocale { get; }

        void SetLocale(CultureInfo ci);
    }
}
