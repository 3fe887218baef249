/*
 * Event-argument and result types that pair a CommProxyStatus with the payload of one proxy
 * notification: RSSI, bond keys, firmware versions, alerts, scan entries, received data, passkeys,
 * progress and connection parameters. Every args type derives from CommProxyMsgArgs. Most set
 * Status in their constructor, either by chaining to the status constructor or by assigning it
 * after the parameterless base constructor has set Unknown. AlertStatusMsgArgs leaves Status at
 * Unknown. BleThroughputTestResults stands apart as a plain result object rather than EventArgs.
 */
using System;

namespace DordaTec
{
    public class CommProxyMsgArgs : EventArgs
    {
        public CommProxyStatus Status;

        /// <summary>
        /// Status starts as Unknown. Derived constructors without an explicit base call run this
        /// first, so Unknown stays unless they assign Status themselves.
        /// </summary>
        public CommProxyMsgArgs()
        {
            Status = CommProxyStatus.Unknown;
        }

        public CommProxyMsgArgs(CommProxyStatus status)
        {
            Status = status;
        }
    }

    public class RssiUpdateMsgArgs : CommProxyMsgArgs
    {
        public int Rssi;

        public RssiUpdateMsgArgs(int rssi) 
        {
            this.Rssi = rssi;
            Status = CommProxyStatus.Success;
        }
    }

    public class BondedMsgArgs : CommProxyMsgArgs
    {
        public byte[] RelationshipKey;
        public byte[] ImdIdentityRecord; 

        /// <summary>
        /// Chains to the status constructor, so Status is Success as soon as the object exists. The
        /// arrays are stored by reference, so later changes the caller makes to them show through.
        /// </summary>
        public BondedMsgArgs(byte[] key, byte[] record) : base(CommProxyStatus.Success)
        {
            RelationshipKey = key;
            ImdIdentityRecord = record;
        }

        public override string ToString()
        {
            // Both arrays must be non-null here, because ByteArrayToHexString hands them to
            // BitConverter.ToString, which throws ArgumentNullException on null. Each array prints
            // as spaced uppercase hex, e.g. {0x0A, 0xFF} as "0A FF".
            return String.Format("BondedMsgArgs status[" + this.Status.ToString() + "] [Relationship Key: " + DordaTec.Utilities.ByteArrayToHexString(this.RelationshipKey) + "]" +
                " [ImdIdentityRecord: " + DordaTec.Utilities.ByteArrayToHexString(this.ImdIdentityRecord) + "]");
        }
    }

    public class FirmwareAppTypeUpdateMsgArgs : CommProxyMsgArgs
    {
        public FirmwareApplicationType FwAppType;
        public string FwVersion = "UNKNOWN";
        public string DimVersion = "UNKNOWN";

        /// <summary>
        /// The "UNKNOWN" initializers run first and are then replaced by the arguments, so a null
        /// version argument leaves the field null rather than "UNKNOWN".
        /// </summary>
        public FirmwareAppTypeUpdateMsgArgs(FirmwareApplicationType fwAppType, string fwVersion, string dimVersion)
        {
            this.FwAppType = fwAppType;
            this.FwVersion = fwVersion;
            this.DimVersion = dimVersion;
            Status = CommProxyStatus.Success;
        }

        public override string ToString()
        {
            return String.Format("[FirmwareAppTypeUpdateMsgArgs] fwAppType: " + this.FwAppType.ToString() + " fwVersion: " + this.FwVersion + " dimVersion: " + this.DimVersion);
        }
    }

    // Alert Status Msgs
    public class AlertStatusMsgArgs : CommProxyMsgArgs
    {
        public byte AlertStatus;

        /// <summary>
        /// Status is not assigned here, so it keeps the Unknown value set by the base parameterless
        /// constructor.
        /// </summary>
        public AlertStatusMsgArgs(byte alertStatus)
        {
            this.AlertStatus = alertStatus;
        }
    }

    public class DeviceEntryMsgArgs: CommProxyMsgArgs
    {
        public DordaTec.DeviceEntry DeviceEntry;
        public int RSSI;
        public byte JunoAlertStatus;
        public byte AgentMode;

        /// <summary>
        /// Status comes from the caller, unlike most args types here, so a scan result can carry a
        /// code other than Success.
        /// </summary>
        public DeviceEntryMsgArgs(DordaTec.DeviceEntry deviceEntry, int rssi, byte alertStatus, byte agentMode, CommProxyStatus status)
        {
            this.Status = status;
            this.RSSI = rssi;
            JunoAlertStatus = alertStatus;
            this.AgentMode = agentMode;
            this.DeviceEntry = deviceEntry;
        }

        public override string ToString()
        {
            // With no device entry, only the status is printed, so a null entry does not throw
            // here.
            if (this.DeviceEntry != null)
                return String.Format("[DeviceEntryMsgArgs] status: " + this.Status.ToString() + " DeviceEntry: " + this.DeviceEntry.ToString() + " RSSI :" + this.RSSI.ToString() +
                                     " Juno Alert: " + this.JunoAlertStatus.ToString() + " Agent Mode: " + this.AgentMode.ToString());

            return String.Format("[DeviceEntryMsgArgs] status: " + this.Status.ToString());
        }
    }

    public class DataReceivedMsgArgs : CommProxyMsgArgs
    {
        public byte[] Data;
        public DataTransferStatus DataTransferStatus;

        /// <summary>
        /// crcCheckFailed switches Status to DataCRCCheckFailed but still keeps the data. For
        /// example, (buf, DataTransferStatus.End, true) yields Status DataCRCCheckFailed with buf
        /// attached, so receivers must check Status before using Data.
        /// </summary>
        public DataReceivedMsgArgs(byte[] data, DataTransferStatus dataTransferStatus, bool crcCheckFailed = false)
        {
            Data = data;
            DataTransferStatus = dataTransferStatus;
            Status = crcCheckFailed ? CommProxyStatus.DataCRCCheckFailed : CommProxyStatus.Success;
        }

        // for debugging
        public override string ToString()
        {
            // Data must be non-null, since BitConverter.ToString throws on a null array.
            return String.Format("[DataReceivedMsgArgs] data: " +
                BitConverter.ToString(this.Data).Replace("-", " ").ToUpper() + " transferStatus: " + this.DataTransferStatus.ToString());
        }
    }

    public class PasskeyMsgArgs : CommProxyMsgArgs
    {
        public string Passkey;
        public PasskeyMsgArgs(string passkey)
        {
            this.Passkey = passkey;
            Status = CommProxyStatus.Success;
        }
    }

    public class ProgressChangedMsgArgs : CommProxyMsgArgs
    {
        public float Progress;
        public ProgressChangedMsgArgs(float progress) 
        {
            this.Progress = progress;
            Status = CommProxyStatus.Success;
        }
    }


    /// <summary>
    /// A plain result object, not EventArgs. The status-only constructor leaves duration, rate and
    /// packet count at zero.
    /// </summary>
    public class BleThroughputTestResults
    {
        public long TestDuration;
        public double ThroughputKbps;
        public int  PacketsPerConnInterval;     
        public CommProxyStatus Status = CommProxyStatus.Unknown;

        public BleThroughputTestResults(CommProxyStatus status)
        {
            this.Status = status;
        }

        public BleThroughputTestResults(CommProxyStatus status, long throughputTestDuration, double throughputKbps, int packetsPerConnInterval) 
        {
            this.TestDuration = throughputTestDuration;
            this.ThroughputKbps = throughputKbps;
            this.PacketsPerConnInterval = packetsPerConnInterval;
            this.Status = status;
        }

        public override string ToString()
        {
            String throughput = "ThroughtputTestMsgArgs: status[" + Status.ToString() +
                "duration[" + TestDuration.ToString() + "] throughputKBps[" + ThroughputKbps.ToString() + "] packetsPerConnInterval[" + PacketsPerConnInterval.ToString() +  "]";
            return throughput;
        }
    }

    public class ConnectionParamsUpdateMsgArgs : CommProxyMsgArgs
    {
        public ConnectionParams ConnParams;

        public ConnectionParamsUpdateMsgArgs(ConnectionParams connParams) 
        {
            Status = CommProxyStatus.Success;
            ConnParams = connParams;
        }

        public override string ToString()
        {
            return String.Format("[ConnectionParamsUpdateMsgArgs] connectionInterval: " + this.ConnParams.ConnectionInterval.ToString() +
                " minConnectionInterval: " + this.ConnParams.MinConnectionInterval.ToString() + " maxConnectionInterval :  " +
                this.ConnParams.MaxConnectionInterval.ToString() + " latency: " + this.ConnParams.Latency.ToString() +
                " supervisionTimeout: " + this.ConnParams.SupervisionTimeout.ToString());
        }

    }
}
