namespace Cytebex.Services.IMD.Data
{
    using Cytebex.Services.Platform.Data;

    /// <summary>
    /// The device data object interface which provides an abstraction for handling persistant storage of the device data.
    /// </summary>
    public interface IDeviceDAO : IPersistantDAO
    {
        /// <summary>
        /// Gets the device data.
        /// </summary>
        IDeviceData DeviceData { get; }

        /// <summary>
        /// Resets the DAO to a nonset value.
        /// </summary>
        void Reset();
    }
}
