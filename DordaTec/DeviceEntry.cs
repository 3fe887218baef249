using System;

namespace DordaTec
{
    /// <summary>
    /// One implant found by a scan. Connect, Disconnect and WriteData go through the device
    /// manager, and the entry's events arrive at its Delegate.
    /// </summary>
    public class DeviceEntry
    {
        #region fields

        internal string m_uuid;
        internal string m_name;
        internal string m_serialNumber;
        internal string m_modelNumber;
        internal string m_fwVersion;
        internal string m_dimVersion;
        internal DeviceConnectionState m_connectionState = DeviceConnectionState.Disconnected;
        internal DeviceEntryDelegate m_delegate;

        #endregion fields

        internal DeviceEntry(string uuid, string name)
        {
            m_uuid = uuid;
            m_name = name;
        }

        #region properties

        /// <summary>
        /// The Bluetooth address the entry was found at.
        /// </summary>
        public string UUID
        {
            get { return m_uuid; }
        }

        /// <summary>
        /// The advertised name, which selects the device family.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Serial number decoded from the advertisement.
        /// </summary>
        public string SerialNumber
        {
            get { return m_serialNumber; }
        }

        /// <summary>
        /// Model number decoded from the advertisement.
        /// </summary>
        public string ModelNumber
        {
            get { return m_modelNumber; }
        }

        /// <summary>
        /// Firmware version from the security information; null until connected.
        /// </summary>
        public string FirmwareVersion
        {
            get { return m_fwVersion; }
        }

        /// <summary>
        /// DIM hardware/firmware version, from the advertisement or the security information.
        /// </summary>
        public string DimVersion
        {
            get { return m_dimVersion; }
        }

        public DeviceConnectionState ConnectionState
        {
            get { return m_connectionState; }
        }

        /// <summary>
        /// Receives this entry's connection, data and pairing events.
        /// </summary>
        public DeviceEntryDelegate Delegate
        {
            get { return m_delegate; }
            set { m_delegate = value; }
        }

        #endregion properties

        #region operations

        /// <summary>
        /// Starts a connection with the given setup; the result arrives through Connected or
        /// Disconnected.
        /// </summary>
        public CommProxyStatus Connect(ConnectionSetup setup)
        {
            return DeviceManagerInternal.Instance.connect((DeviceEntryInternal)this, setup);
        }

        /// <summary>
        /// Ends the connection; Disconnected follows.
        /// </summary>
        public CommProxyStatus Disconnect()
        {
            return DeviceManagerInternal.Instance.disconnect((DeviceEntryInternal)this);
        }

        /// <summary>
        /// Queues data for the device under the session key. Success means the write started;
        /// DataWritten or FailedToWrite reports its end.
        /// </summary>
        public CommProxyStatus WriteData(byte[] data)
        {
            return DeviceManagerInternal.Instance.writeData((DeviceEntryInternal)this, data);
        }

        #endregion operations

        public override string ToString()
        {
            return String.Format("[DeviceEntry] uuid(" + m_uuid + ") name(" + m_name + ") serial(" + m_serialNumber +
                                 ") model(" + m_modelNumber + ") state(" + m_connectionState.ToString() + ")");
        }
    }
}
