/*
 * A persistable store of the paired device's identity and bond state, with Reset on the DAO.
 */
using Cytebex.Platform.Data;
namespace Cytebex.Platform.IMD.Data
{
    public interface IDeviceDAO : IPersistantDAO
    {
        IDeviceData DeviceData { get; }
        void Reset();
    }

    public interface IDeviceData
    {
        string RelationshipKey { get; set; }
        string SerialNumber { get; set; }
        string ModelNumber { get; set; }
        string DimVersion { get; set; }
        string BleIdentifier { get; set; }
        /// <summary>
        /// Stored as a long rather than a date type.
        /// </summary>
        long RelationshipTimestamp { get; set; }
        bool DeviceAtERI { get; set; }
        bool Bonded { get; set; }
        bool ServiceApp { get; set; }
    }
}
