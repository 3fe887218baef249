using Cytebex.Platform.Event;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Event publisher that keeps track of the scanning of advertisement packets after discovery task is initiated.
    /// It publishes any IMD devices found while scan time of 1 to 10 seconds. (Default as of v3.3: 5 sec)
    /// </summary>
    public class DeviceDiscoveredEvent : BaseEvent<DevicedDiscoveredArgs>
    {
    }

    /// <summary>
    /// Payload for DeviceDiscoveredEvent; both values are set once in the constructor and cannot
    /// change after that.
    /// </summary>
    public class DevicedDiscoveredArgs
    {
        public AdvertisedDeviceData AdvertisedDeviceData { get; }
        /// <summary>
        /// Kept as the raw string the publisher passes in; nothing here parses or checks its
        /// format, and null is not rejected.
        /// </summary>
        public string LastDiscovered { get; }

        /// <summary>
        /// Neither argument is checked, so subscribers have to deal with null advertised data or a
        /// null timestamp string themselves.
        /// </summary>
        public DevicedDiscoveredArgs(AdvertisedDeviceData advertisedDeviceData, string lastDiscovered)
        {
            AdvertisedDeviceData = advertisedDeviceData;
            LastDiscovered = lastDiscovered;
        }
    }
}
