using System;
using System.Threading;

namespace DordaTec
{
    /// <summary>
    /// The library's side of a device entry: key material, bond and relationship state, the link
    /// values the Android layer keeps, and the hooks each device family (ICM, NGQ) fills in.
    /// </summary>
    internal abstract class DeviceEntryInternal : DeviceEntry
    {
        #region nested types

        /// <summary>
        /// Relationship the agent reports in the low two bits of its identity reply.
        /// </summary>
        internal enum RelationshipStateType : byte
        {
            NoRelationship = 0,
            AgentStaleRelationship = 1,
            AppStaleRelationship = 2,
            ValidRelationship = 3
        }

        /// <summary>
        /// A bond is confirmed once both the implant and the phone's OS report it.
        /// </summary>
        [Flags]
        internal enum bondStatusEnum
        {
            NONE = 0,
            IMDDeviceBonded = 0x01,
            OSBond = 0x02,
            BondConfirmed = IMDDeviceBonded | OSBond,
            RemoveBond = 0x04
        }

        #endregion nested types

        #region fields

        internal byte[] serialNumberData;
        internal byte[] modelNumberData;
        internal byte[] passKeyBytes;
        internal byte[] seed;
        internal byte[] m_relationshipKey = new byte[Constants.ENCRYPTION_KEY_SIZE];
        internal byte[] m_sessionKey;
        internal byte[] m_randomVal;
        internal string passKey;
        internal bool bondingInProgress = false;
        internal ConnectionSetup connectionSetup;
        internal RelationshipStateType m_relationshipState = RelationshipStateType.NoRelationship;
        internal bondStatusEnum bondStatus = bondStatusEnum.NONE;
        internal FirmwareApplicationType m_fwAppType = FirmwareApplicationType.Unknown;
        internal int m_txPowerLevel = 0xFF;
        internal bool m_bondExists = false;
        internal int effective_mtu = Constants.ATT_MTU_DEFAULT;
        internal long rxThroughputBytes = 0;
        internal bool didDeviceDisconnect = false;
        internal ConnectionParams m_connParams;
        private readonly ManualResetEventSlim passkeyReceived = new ManualResetEventSlim(false);

        /// <summary>
        /// How long the pairing request waits for the agent's passkey, in milliseconds.
        /// </summary>
        private const int PasskeyWaitPeriod = 30 * 1000;

        #endregion fields

        internal DeviceEntryInternal(string uuid, string name) : base(uuid, name)
        {
        }

        #region properties

        internal FirmwareApplicationType FirmwareAppType
        {
            get { return m_fwAppType; }
        }

        internal RelationshipStateType RelationshipState
        {
            get { return m_relationshipState; }
        }

        /// <summary>
        /// Whether the phone's OS holds a bond with this device, as last read by the platform.
        /// </summary>
        internal bool BondExists
        {
            get { return m_bondExists; }
        }

        #endregion properties

        #region family hooks

        internal abstract void decodeSerialNumber(byte[] data);
        internal abstract void decodeModelNumber(byte[] data);
        public abstract void decodeModelSerialNumbers(byte[] data);
        internal abstract void onBleCommProtocolDataReceived(byte[] data, int len);
        public abstract CommProxyStatus createBond(byte[] bondCredential, byte[] privateKey);
        internal abstract void connected();
        internal abstract void disconnected(CommProxyStatus status);
        internal abstract void onSessionKeyReceived(byte[] cmdFrame);
        internal abstract void onBonded();
        internal abstract void onPasskeyDataReceived(byte[] bleFrame);

        /// <summary>
        /// Keeps the setup for the connection about to start.
        /// </summary>
        internal virtual CommProxyStatus setConnectionSetup(ConnectionSetup cs)
        {
            connectionSetup = cs;
            return CommProxyStatus.Success;
        }

        /// <summary>
        /// Families that report agent mode changes override this.
        /// </summary>
        internal virtual void onAgentModeUpdate(byte agentMode)
        {
        }

        /// <summary>
        /// Families that report alert changes override this.
        /// </summary>
        public virtual void onAlertUpdate(byte alertStatus)
        {
        }

        /// <summary>
        /// Stores the link's connection parameters and reports them.
        /// </summary>
        internal virtual void onConnParamsUpdate(ushort minInterval, ushort maxInterval, ushort connInterval, ushort latency, ushort supervisionTimeout)
        {
            m_connParams = new ConnectionParams(minInterval, maxInterval, connInterval, latency, supervisionTimeout);
            BLECommProxyTrace.TraceInfo(m_connParams.ToString());
            m_delegate?.ConnParamsUpdate(this, new ConnectionParamsUpdateMsgArgs(m_connParams));
        }

        #endregion family hooks

        #region events from the agent

        /// <summary>
        /// Unsolicited internal messages (BleCommandRespondEvent): byte 0 is the event, the rest
        /// its data. CredentialsAuthenticated carries the session key, sent under the relationship
        /// key; UpdateParameter carries min, max and current interval, latency and supervision
        /// timeout as little-endian 16-bit values; BondStatus carries 0 for a bond made.
        /// </summary>
        internal void onBleCommProtocolEventReceived(byte[] payload)
        {
            byte[] data = Utilities.Slice(payload, 1, payload.Length);
            switch ((BleCommandRespondEvent)payload[0])
            {
                case BleCommandRespondEvent.Comm_PasskeyUpdate:
                    onPasskeyDataReceived(data);
                    passkeyReceived.Set();
                    m_delegate?.PassKeyUpdate(this, new PasskeyMsgArgs(passKey));
                    break;
                case BleCommandRespondEvent.Comm_AppTypeUpdate:
                    if (data.Length > 0)
                    {
                        onFirmwareAppTypeUpdate((FirmwareApplicationType)data[0], m_fwVersion, null);
                    }
                    break;
                case BleCommandRespondEvent.Comm_CredentialsAuthenticated:
                    onSessionKeyReceived(data);
                    break;
                case BleCommandRespondEvent.Comm_RssiUpdate:
                    if (data.Length > 0)
                    {
                        m_delegate?.AgentRSSIUpdate(this, new RssiUpdateMsgArgs((sbyte)data[0]));
                    }
                    break;
                case BleCommandRespondEvent.Comm_Juno_Alert:
                    if (data.Length > 0)
                    {
                        onAlertUpdate(data[0]);
                    }
                    break;
                case BleCommandRespondEvent.Comm_UpdateParameter:
                    if (data.Length >= 10)
                    {
                        onConnParamsUpdate(BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2), BitConverter.ToUInt16(data, 4),
                                           BitConverter.ToUInt16(data, 6), BitConverter.ToUInt16(data, 8));
                    }
                    break;
                case BleCommandRespondEvent.Comm_LinkTerminated:
                    DeviceManagerInternal.disconnectDevice(CommProxyStatus.DeviceDisconnect);
                    break;
                case BleCommandRespondEvent.Comm_BondStatus:
                    if (data.Length > 0 && data[0] == 0)
                    {
                        onBonded();
                    }
                    else
                    {
                        onFailedToBond(CommProxyStatus.FailedToBond);
                    }
                    break;
                default:
                    BLECommProxyTrace.TraceDebug("unhandled event [" + Utilities.ByteArrayToHexString(payload) + "]");
                    break;
            }
        }

        /// <summary>
        /// Blocks the OS pairing request until the agent's passkey has arrived.
        /// </summary>
        internal void waitForPasskeyUpdate()
        {
            passkeyReceived.Wait(PasskeyWaitPeriod);
        }

        /// <summary>
        /// Security information: [0] version, [1] firmware application type, [3] flags,
        /// [4..7] firmware version, [8..10] DIM version.
        /// </summary>
        internal void setSecurityInfo(byte[] data)
        {
            if (data == null || data.Length < 11)
            {
                return;
            }
            string fwVersion = String.Format("{0}.{1}.{2}.{3}", data[4], data[5], data[6], data[7]);
            string dimVersion = String.Format("{0:X2}{1:X2}{2:X2}", data[8], data[9], data[10]);
            onFirmwareAppTypeUpdate((FirmwareApplicationType)data[1], fwVersion, dimVersion);
        }

        internal void setRelatioinshipState(byte state)
        {
            m_relationshipState = (RelationshipStateType)state;
        }

        internal byte[] getAuthorizationCode()
        {
            seed = DeviceManagerInternal.getSessionAttribute(SessionAttribute.AuthenticationKey) as byte[] ?? new byte[0];
            return seed;
        }

        #endregion events from the agent

        #region reports to the delegate

        internal void onFirmwareAppTypeUpdate(FirmwareApplicationType fwAppType, string fwVersion, string dimVersion)
        {
            m_fwAppType = fwAppType;
            if (fwVersion != null)
            {
                m_fwVersion = fwVersion;
            }
            if (dimVersion != null)
            {
                m_dimVersion = dimVersion;
            }
            m_delegate?.FirmwareAppTypeUpdate(this, new FirmwareAppTypeUpdateMsgArgs(fwAppType, fwVersion, dimVersion));
        }

        internal void onDataWritten()
        {
            m_delegate?.DataWritten(this);
        }

        internal void onFailedToWrite(CommProxyStatus status)
        {
            m_delegate?.FailedToWrite(this, new CommProxyMsgArgs(status));
        }

        /// <summary>
        /// A failed bond ends the connection with the failure as its reason.
        /// </summary>
        internal void onFailedToBond(CommProxyStatus status)
        {
            BLECommProxyTrace.TraceError("FailedToBond " + status.ToString());
            bondingInProgress = false;
            DeviceManagerInternal.disconnectDevice(status);
        }

        internal void onFWDownloadProgessChanged(float progress)
        {
            m_delegate?.FwDownloadProgressUpdate(this, new ProgressChangedMsgArgs(progress));
        }

        internal void onProxyRSSIUpdate(int rssi)
        {
            m_delegate?.ProxyRSSIUpdate(this, new RssiUpdateMsgArgs(rssi));
        }

        /// <summary>
        /// Clears what the previous link left before a new connection starts.
        /// </summary>
        internal void resetLink()
        {
            bondStatus = bondStatusEnum.NONE;
            didDeviceDisconnect = false;
            rxThroughputBytes = 0;
            passkeyReceived.Reset();
        }

        #endregion reports to the delegate
    }
}
