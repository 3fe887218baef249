/*
 * Pairs advertised device data with a LastDiscovered string. Both are set once in the constructor
 * and exposed through get-only properties. DeviceDiscoveredEvent uses this pair as its type
 * argument.
 */
namespace Cytebex.Services.IMD.Communication
{
    public class DevicedDiscoveredArgs
    {
        public AdvertisedDeviceData AdvertisedDeviceData { get; }
        public string LastDiscovered { get; }

        /// <summary>
        /// Stores both arguments as given, with no null or format check.
        /// </summary>
        public DevicedDiscoveredArgs(AdvertisedDeviceData advertisedDeviceData, string lastDiscovered)
        {
            AdvertisedDeviceData = advertisedDeviceData;
            LastDiscovered = lastDiscovered;
        }
    }
}
