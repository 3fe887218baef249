/*
 * Supplies the Android implementations of the command objects the device manager runs.
 * AndroidCmdFactory is a lock-guarded singleton that creates a new command on each call, and each
 * command forwards to the AndroidDeviceManager singleton and stores the returned status with
 * setResponse. The find and stop-find commands also set
 * AndroidDeviceManager.stopFindDeviceInitated when they are constructed, not when they run, and
 * the stop command additionally drives the state machine and reports the end of the search.
 */
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Java.Lang;
using static Android.Bluetooth.LE.AdvertiseCallback;
using static Android.Bluetooth.LE.ScanSettings;
using static DordaTec.Constants;

namespace DordaTec
{
    internal class AndroidCmdFactory : ICmdFactory
    {
        /// <summary>
        /// padlock guards the lazy creation below, so concurrent first calls to Instance still
        /// produce a single factory.
        /// </summary>
        private static readonly object padlock = new object();
        private static AndroidCmdFactory instance = null;
        public static AndroidCmdFactory Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new AndroidCmdFactory();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Every Create method returns a fresh command; none are cached or reused.
        /// </summary>
        public ConnectCmd CreateConnectCmd(DeviceEntryInternal deviceEntry)
        {
            return new AndroidConnectCmd(deviceEntry);
        }

        public DisconnectCmd CreateDisconnectCmd(DeviceEntryInternal deviceEntry)
        {
            return new AndroidDisconnectCmd(deviceEntry);
        }

        public EndSessionCmd CreateEndSessionCmd()
        {
            return new AndroidEndSessionCmd();
        }

        public FindDevicesCmd CreateFindDevicesCmd()
        {
            return new AndroidFindDevicesCmd();
        }

        public InitiatePairingCmd CreateInitiatePairingCmd()
        {
            return new AndroidInitiatePairingCmd();
        }

        public CheckLocalBondExistsCmd CreateCheckLocalBondExists(DeviceEntryInternal deviceEntry)
        {
            return new AndroidCheckLocalBondExistsCmd(deviceEntry);
        }

        public ReadRSSICmd CreateReadRSSICmd(DeviceEntryInternal deviceEntry)
        {
            return new AndroidReadRSSICmd(deviceEntry);
        }

        public StartSessionCmd CreateStartSessionCmd()
        {
            return new AndroidStartSessionCmd();
        }

        public StopFindDevicesCmd CreateStopFindDevicesCmd(CommProxyStatus stopReason)
        {
            return new AndroidStopFindDevicesCmd(stopReason);
        }

        public WriteDataCmd CreateWriteDataCmd(DeviceEntryInternal deviceEntry, Channel channel, BleCommProtocol protocol, int size, byte[] data, bool encrypted, KeyType key)
        {
            return new AndroidWriteDataCmd(deviceEntry, channel, protocol, size, data, encrypted, key);
        }

        public BreakTelemetryCmd CreateBreakTelemetryCmd ()
        {
            return new AndroidBreakTelemetryCmd ();
        }

        public MendTelemetryCmd CreateMendTelemetryCmd ()
        {
            return new AndroidMendTelemetryCmd ();
        }
    } // AndroidCmdFactory

    internal class AndroidStartSessionCmd : StartSessionCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        /// <summary>
        /// StartSession's status becomes the command response directly.
        /// </summary>
        internal override void execute()
        {
            //Start session
            setResponse(androidDeviceManager.StartSession());
        }
    } // AndroidStartSessionCmd

    internal class AndroidEndSessionCmd : EndSessionCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal override void execute()
        {
            //End session
            setResponse(androidDeviceManager.EndSession());
        }
    } // AndroidEndSessionCmd

    internal class AndroidFindDevicesCmd : FindDevicesCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        /// <summary>
        /// Constructing the command clears stopFindDeviceInitated even if execute is never called.
        /// </summary>
        public AndroidFindDevicesCmd() : base()
        {
            AndroidDeviceManager.stopFindDeviceInitated = false;
        }

        internal override void execute()
        {
            //Find device - its Async so return inprogress
            setResponse(androidDeviceManager.FindDevices()); ;
        }
    } // AndroidFindDevicesCmd

    internal class AndroidConnectCmd : ConnectCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidConnectCmd(DeviceEntryInternal device) : base(device)
        {

        }
        /// <summary>
        /// Connect is given the entry passed to the constructor, held by the base class as
        /// m_device.
        /// </summary>
        internal override void execute()
        {
            //connect async
            setResponse(androidDeviceManager.Connect(m_device));
        }

    } //AndroidConnectCmd

    internal class AndroidDisconnectCmd : DisconnectCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidDisconnectCmd(DeviceEntryInternal device) : base(device)
        {
        }
        /// <summary>
        /// Disconnect takes no device; the entry given to the constructor is not passed on.
        /// </summary>
        internal override void execute()
        {// disconnect async
            setResponse(androidDeviceManager.Disconnect());
        }
    }// AndroidDisconnectCmd

    internal class AndroidWriteDataCmd : WriteDataCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidWriteDataCmd(DeviceEntryInternal deviceEntry, Channel channel, BleCommProtocol protocol, int size, byte[] data, bool encrypted, KeyType key) : base(deviceEntry, channel, protocol, size, data, encrypted, key)
        {
        }

        /// <summary>
        /// Only the transmit step is overridden; the channel is narrowed to a byte and the returned
        /// status goes straight back to the base class.
        /// </summary>
        public override CommProxyStatus executeTransmitData(byte[] data)
        {
            return androidDeviceManager.WriteData((byte)m_channel, data);
        }
    } // AndroidWriteDataCmd

    internal class AndroidReadRSSICmd : ReadRSSICmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidReadRSSICmd(DeviceEntryInternal device) : base(device)
        {

        }
        internal override void execute()
        {
            setResponse (androidDeviceManager.ReadRssi (m_device));
        }
    } // AndroidReadRSSICmd

    internal class AndroidStopFindDevicesCmd : StopFindDevicesCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidStopFindDevicesCmd(CommProxyStatus status) : base (status)
        {
            // Setting the flag at construction marks the stop as started before execute runs.
            AndroidDeviceManager.stopFindDeviceInitated = true;
        }
        internal override void execute()
        {// Stop find devices
            CommProxyStatus check = CommProxyStatus.Success;
            // The Success initial value is always replaced by the result of StopFindDevices.
            check = androidDeviceManager.StopFindDevices();

            // Notify Result device search ended!
            DeviceManagerInternal.processStateEvent(DeviceManagerStateEvent.StopFindDevices);
            // After the state event, a null device with zero values is reported through
            // onDeviceFound to end the search, carrying the stop reason held in m_status_local;
            // the StopFindDevices status becomes the response only after that.
            DeviceManagerInternal.Instance.onDeviceFound(m_status_local, null, 0, 0, 0);
            setResponse (check);
        }
    } // AndroidStopFindDevicesCmd

    internal class AndroidInitiatePairingCmd : InitiatePairingCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal override void execute()
        {
            setResponse (androidDeviceManager.InitiatePairing());
        }
    } // AndroidInitiatePairingCmd

    internal class AndroidCheckLocalBondExistsCmd : CheckLocalBondExistsCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal AndroidCheckLocalBondExistsCmd(DeviceEntryInternal device) : base(device)
        {
        }

        internal override void execute()
        {
            // The local bond check is made for the device given at construction.
            setResponse (androidDeviceManager.LocalBondExists (m_device));
        }
    } // AndroidCheckLocalBondExistsCmd

    internal class AndroidBreakTelemetryCmd : BreakTelemetryCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal override void execute()
        {
            // Break and mend telemetry take no device and forward directly to
            // AndroidDeviceManager, storing its status as the response.
            setResponse (androidDeviceManager.breakTelemetry());
        }
    } // AndroidBreakTelemtryCmd

    internal class AndroidMendTelemetryCmd : MendTelemetryCmd
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        internal override void execute()
        {
            setResponse (androidDeviceManager.mendTelemetry());
        }
    } // AndroidMendTelemtryCmd
}
