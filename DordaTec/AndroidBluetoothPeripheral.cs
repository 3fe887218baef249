/*
 * Wraps a found BluetoothDevice together with its bondable flag, agent mode, alert status and
 * manufacturer data, and builds the matching device entry from its name. The two constructors
 * differ in how that entry is filled: one from raw manufacturer data, the other from a serial and
 * model number with manufactureData left null.
 */
using Android.Bluetooth;

namespace DordaTec {
    /// <summary>
    /// Holds one length, type and data triple exactly as given to the constructor; nothing here
    /// parses or checks it.
    /// </summary>
    internal class AdvertisedRecord {
        public int Length;
        public int Type;
        public byte[] Data;

        public AdvertisedRecord(int length, int type, byte[] data) {
            Length = length;
            Type = type;
            Data = data;
        }
    }
    internal class AndroidBluetoothPeripheral
    {
        internal string uuid;
        internal bool bondable;
        internal byte agentMode;
        internal byte alertStatus;
        internal byte[] manufactureData = null;
        internal BluetoothDevice peripheral;
        internal DeviceEntryInternal deviceEntry;

        // record 1
        internal AndroidBluetoothPeripheral(BluetoothDevice peripheral, string name, bool bondable, byte agentMode, byte alertStatus, int txPowerLevel, FirmwareApplicationType fwAppType, byte[] data)
        {
            // The device's MAC address serves as the entry's identifier.
            uuid = peripheral.Address;
            this.bondable = bondable;
            this.agentMode = agentMode;
            this.alertStatus = alertStatus;
            manufactureData = data;
            this.peripheral = peripheral;
            // A null or empty name leaves deviceEntry null.
            if (name == null || name.Length == 0) {
                deviceEntry = null;
            } else {
                // The NGQ name builds a DeviceEntryNGQ, the literal "DM" builds a DeviceEntryICM,
                // and any other name leaves deviceEntry null; firmware type and transmit power are
                // copied only onto a created entry.
                if (name.Equals(Constants.NGQDeviceName)) {
                    deviceEntry = new DeviceEntryNGQ(uuid, name, data);
                    deviceEntry.m_fwAppType = fwAppType;
                    deviceEntry.m_txPowerLevel = txPowerLevel;
                } else if (name.Equals("DM")) {
                    deviceEntry = new DeviceEntryICM (uuid, name, data);
                    deviceEntry.m_fwAppType = fwAppType;
                    deviceEntry.m_txPowerLevel = txPowerLevel;
                }
            }
        }

        // iOS private info callback. Not required by Android.
        internal AndroidBluetoothPeripheral(BluetoothDevice peripheral, string name, bool bondable, byte agentMode, byte alertStatus, int txPowerLevel, FirmwareApplicationType fwAppType, string serialNum, string modelNum)
        {
            uuid = peripheral.Address;
            this.bondable = bondable;
            this.agentMode = agentMode;
            this.alertStatus = alertStatus;
            // No manufacturer data on this path; the entry is built from the serial and model
            // number instead.
            manufactureData = null;
            this.peripheral = peripheral;
            if (name == null || name.Length == 0) {
                deviceEntry = null;
            } else {
                if (name.Equals(Constants.NGQDeviceName)) {
                    deviceEntry = new DeviceEntryNGQ(uuid, name, serialNum, modelNum);
                    deviceEntry.m_fwAppType = fwAppType;
                    deviceEntry.m_txPowerLevel = txPowerLevel;
                } else if (name.Equals("DM")) {
                    deviceEntry = new DeviceEntryICM (uuid, name, serialNum, modelNum);
                    deviceEntry.m_fwAppType = fwAppType;
                    deviceEntry.m_txPowerLevel = txPowerLevel;
                }
            }
        }
    }
}
