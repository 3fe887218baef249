using Cytebex.Services.Platform.Data;
using Cytebex.Services.IMD.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the persistent <see cref="IDeviceData"/> of the paired heart device.
    /// </summary>
    public class DeviceDAO : Properties<DeviceData>, IDeviceDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "DeviceData";

        /// <inheritdoc/>
        public IDeviceData DeviceData => NewObject;

        /// <inheritdoc/>
        public void Reset()
        {
            // Every field goes back to its default and the result is saved.
            lock (this)
            {
                NewObject.RelationshipKey = null;
                NewObject.SerialNumber = null;
                NewObject.ModelNumber = null;
                NewObject.FwVersion = null;
                NewObject.DimVersion = null;
                NewObject.BleIdentifier = null;
                NewObject.RelationshipTimestamp = 0L;
                NewObject.DeviceAtERI = false;
                NewObject.Bonded = false;
                NewObject.ServiceApp = false;
                Save();
            }
        }
    }
}
