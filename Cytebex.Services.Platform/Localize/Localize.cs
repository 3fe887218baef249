using System;
using System.Globalization;
using System.Threading;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Xamarin.Essentials;

namespace Cytebex.Services.Platform.Localize
{
    /// <summary>
    /// The app's culture: the one it applied last, kept in the preferences under "cultureInfo",
    /// or else the platform's locale.
    /// </summary>
    public class Localize : ILocalize
    {
        private const string CultureInfoKey = "cultureInfo";
        private const string DefaultCulture = "en-US";

        private static Lazy<ILocalize> instance = new Lazy<ILocalize>(() => new Localize(), LazyThreadSafetyMode.PublicationOnly);

        public static ILocalize SharedInstance => instance.Value;

        /// <summary>
        /// The platform's locale as Android writes it, such as "en_US".
        /// </summary>
        public string PlatformLocale => ServiceUtil.Get<IConfiguration>().PlatformLocale;

        /// <summary>
        /// A culture name that .NET does not know gives en-US.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                return new CultureInfo(Preferences.Get(CultureInfoKey, PlatformLocale?.Replace('_', '-') ?? DefaultCulture));
            }
            catch (CultureNotFoundException)
            {
                return new CultureInfo(DefaultCulture);
            }
        }

        public void SetLocale(CultureInfo ci)
        {
            Preferences.Set(CultureInfoKey, ci.Name);
            CultureInfo.CurrentCulture = ci;
            CultureInfo.CurrentUICulture = ci;
        }
    }
}
