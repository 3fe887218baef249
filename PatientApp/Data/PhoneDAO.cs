/*
 * Tracks two descriptions of the device. CurrentPhoneData is built from the platform configuration
 * the first time it is read, and PreviousPhoneData is the persisted copy. PhoneDataChanged
 * compares the two by their string forms. UpdatePhoneData copies the current values onto the
 * persisted object and saves it, so afterwards the comparison reports no change until a value on
 * the device differs.
 */
using System;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Localize;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the <see cref="PhoneDAO"/> object that contains all phone environment data
    /// </summary>
    public class PhoneDAO : Properties<PhoneData>, IPhoneDAO, IPersistantDAO
    {
        /// <summary>
        /// Built lazily by the CurrentPhoneData getter and then reused on later reads.
        /// </summary>
        private volatile IPhoneData _currentPhoneData;

        /// <inheritdoc/>
        public IPhoneData PreviousPhoneData => NewObject;

        /// <inheritdoc/>
        public override string Key => "PhoneData";

        /// <inheritdoc/>
        public IPhoneData CurrentPhoneData
        {
            get
            {
                // The first read builds the whole object. Later reads refresh only Locale, so
                // every other field keeps the value it had on the first read.
                if (_currentPhoneData == null)
                {
                    _currentPhoneData = GetCurrentPhoneData();
                }
                else
                {
                    // Update the locale to the current platform locale, in case someone has changed the device language.
                    _currentPhoneData.Locale = ServiceUtil.Get<ILocalize>().PlatformLocale;
                }

                return _currentPhoneData;
            }
        }

        /// <inheritdoc/>
        public bool PhoneDataChanged(IPhoneData phoneDataToCompare = null)
        {
            // Falls back to the live device data when no argument is given. Equality depends
            // entirely on the ToString output of the two phone data objects.
            var phoneDataString = (phoneDataToCompare ?? CurrentPhoneData).ToString();

            return !phoneDataString.Equals(PreviousPhoneData.ToString(), StringComparison.InvariantCulture);
        }

        /// <inheritdoc/>
        public void UpdatePhoneData(IPhoneData phoneDataToUpdate = null)
        {
            // Fields are copied one by one onto the persisted object rather than replacing it, so
            // PreviousPhoneData keeps referring to the same instance.
            var phoneDataData = phoneDataToUpdate ?? CurrentPhoneData;

            PreviousPhoneData.Locale = phoneDataData.Locale;
            PreviousPhoneData.AppModel = phoneDataData.AppModel;
            PreviousPhoneData.AppVer = phoneDataData.AppVer;
            PreviousPhoneData.Os = phoneDataData.Os;
            PreviousPhoneData.OsVer = phoneDataData.OsVer;
            PreviousPhoneData.Make = phoneDataData.Make;
            PreviousPhoneData.Model = phoneDataData.Model;
            PreviousPhoneData.ScreenDensity = phoneDataData.ScreenDensity;
            PreviousPhoneData.ScreenHeight = phoneDataData.ScreenHeight;
            PreviousPhoneData.ScreenWidth = phoneDataData.ScreenWidth;
            PreviousPhoneData.LastSuccessfulAppUpgrade = phoneDataData.LastSuccessfulAppUpgrade;
            PreviousPhoneData.AppSwUpgradeStatus = phoneDataData.AppSwUpgradeStatus;
            PreviousPhoneData.Mtx = phoneDataData.Mtx;
            PreviousPhoneData.IMEINumber = phoneDataData.IMEINumber;

            // The save is started but not awaited, so the method returns before it finishes.
            _ = SaveAsync();
        }

        private IPhoneData GetCurrentPhoneData()
        {
            var configuration = ServiceUtil.Get<IConfiguration>();
            var phoneData = new PhoneData();
            // The app model code depends only on whether the platform is iOS.
            if (ServiceUtil.Get<IConfiguration>().IsiOS)
            {
                phoneData.AppModel = "APP1005";
            }
            else
            {
                phoneData.AppModel = "APP1004";
            }
            phoneData.AppVer = configuration.ApplicationVersionString;
            phoneData.Os = configuration.MobileDeviceOSName;
            phoneData.OsVer = configuration.MobileDeviceOSVersion;
            phoneData.Make = configuration.MobileDeviceManufacturer;
            phoneData.Model = configuration.MobileDeviceModel;
            phoneData.Locale = ServiceUtil.Get<ILocalize>().PlatformLocale;

            var metrics = configuration.MobileDeviceScreenMetrics;
            // Numbers are formatted with the invariant culture so the text does not depend on the
            // device language. For example, a density of 2.5 stays "2.5" rather than "2,5".
            phoneData.ScreenDensity = configuration.MobileDeviceScreenMetrics.Density.ToString(System.Globalization.CultureInfo.InvariantCulture);
            phoneData.ScreenHeight = configuration.MobileDeviceScreenMetrics.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
            phoneData.ScreenWidth = configuration.MobileDeviceScreenMetrics.Width.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The upgrade fields are not read from the device. They are carried over from the
            // persisted data of the IPhoneDAO registered in Repository.
            phoneData.LastSuccessfulAppUpgrade = Repository.Get<IPhoneDAO>().PreviousPhoneData.LastSuccessfulAppUpgrade;
            phoneData.AppSwUpgradeStatus = Repository.Get<IPhoneDAO>().PreviousPhoneData.AppSwUpgradeStatus;
            // The bool is stored as its string form, "True" or "False".
            phoneData.Mtx = ServiceUtil.Get<IConfiguration>().IsCytebexPhone.ToString();
            phoneData.IMEINumber = ServiceUtil.Get<IConfiguration>().UniqueDeviceIdentifier;

            return phoneData;
        }

        ///<inheritdoc/>
        public override string ToString()
        {
            lock (this)
            {
                var sb = string.Empty;
                sb += $"PreviousPhoneData={PreviousPhoneData}\n";
                // Reading CurrentPhoneData here can build it, or refresh its Locale, as a side
                // effect.
                sb += $"CurrentPhoneData={CurrentPhoneData}\n";

                return sb;
            }
        }
    }
}
