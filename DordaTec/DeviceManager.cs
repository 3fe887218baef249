namespace DordaTec
{
    /// <summary>
    /// The library's entry point: a Bluetooth session, scanning for implants and the session
    /// settings. Found devices and state changes arrive at Delegate.
    /// </summary>
    public class DeviceManager
    {
        private static readonly object padlock = new object();
        private static DeviceManager instance = null;

        private DeviceManager()
        {
        }

        /// <summary>
        /// The single device manager.
        /// </summary>
        public static DeviceManager Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new DeviceManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Init until a session starts, Idle in a session, DeviceSearch while scanning, then the
        /// connection states of the current device.
        /// </summary>
        public DeviceManagerState State
        {
            get { return DeviceManagerInternal.State; }
        }

        public DeviceManagerDelegate Delegate
        {
            get { return DeviceManagerInternal.Instance.m_delegate; }
            set { DeviceManagerInternal.Instance.m_delegate = value; }
        }

        /// <summary>
        /// Starts the Bluetooth session; from Init only.
        /// </summary>
        public CommProxyStatus StartSession()
        {
            return DeviceManagerInternal.Instance.startSession();
        }

        /// <summary>
        /// Ends the session, closing any connection.
        /// </summary>
        public CommProxyStatus EndSession()
        {
            return DeviceManagerInternal.Instance.endSession();
        }

        /// <summary>
        /// Scans for implants matching the setup; each match arrives through DeviceFound.
        /// </summary>
        public CommProxyStatus FindDevices(FindDevicesSetup findDevicesSetup)
        {
            return DeviceManagerInternal.Instance.findDevices(findDevicesSetup);
        }

        /// <summary>
        /// Stops the scan; DeviceFound then reports the end with no entry and status
        /// SpecifiedDeviceFound.
        /// </summary>
        public CommProxyStatus StopFindDevices()
        {
            return DeviceManagerInternal.Instance.stopFindDevices(CommProxyStatus.SpecifiedDeviceFound);
        }

        /// <summary>
        /// Sets a session setting (an int, or the CA key as 64 bytes).
        /// </summary>
        public CommProxyStatus SetSessionAttribute(SessionAttribute attribute, object value)
        {
            return DeviceManagerInternal.setSessionAttribute(attribute, value);
        }
    }

    /// <summary>
    /// A change of DeviceManager.State.
    /// </summary>
    public class DeviceManagerStateChangeMsgArgs : CommProxyMsgArgs
    {
        public DeviceManagerState CurrentState;
        public DeviceManagerState PreviousState;

        public DeviceManagerStateChangeMsgArgs(DeviceManagerState currentState, DeviceManagerState previousState) : base(CommProxyStatus.Success)
        {
            CurrentState = currentState;
            PreviousState = previousState;
        }

        public override string ToString()
        {
            return "[DeviceManagerStateChangeMsgArgs] " + PreviousState.ToString() + " -> " + CurrentState.ToString();
        }
    }
}
