using System;

namespace DordaTec
{
    using System.Timers;

    /// <summary>
    /// The primary use case for this state machine is SmartMedication. Primarily the State transitions from 
    /// connected, to Authorized, to CommParmUpdated and stays in Committed until ad disconnect occurs. 
    /// 
    /// While not as complex as SMED this state machine handles notifications, disconnection, setting communication 
    /// role, discovering services and updating to the optimal communication settings. Data flow is assumed to
    /// follow the state machine of SMED where aplication handles acknowledgement. 
    /// 
    /// This State Machine is configured to take in Notifications for enforcing Communcation Role from FW and
    /// Sets new communication role in FW. CFSM also provides notifications on connection, authentication, authorization, 
    /// resyncs and communication parameters update.
    /// </summary>
    public class BleConnectionStateMachine
    {
        internal static readonly object padlock = new object();
        private static BleConnectionStateMachine instance = null;

        /// <summary>
        /// latest device
        /// </summary>
        private static DeviceEntryInternal m_deviceEntry = null;

        /// <summary>
        /// connection parameters request timer
        /// used to send a timeout event to CFSM, if no explicit connection parameters check-in notification is defined
        /// </summary>
        private static System.Timers.Timer connParamsRequestTimer;

        /// <summary>
        /// this conn device entry is authenticated
        /// used to:
        ///         set communication role (nonsecure or autenticate)
        ///         set authorization
        /// </summary>
        private static bool m_isAuthenticated = false;

        /// <summary>
        /// connection parameters accepted flag.
        /// This state guard flag is used to prevent setting conection parameters multiple times 
        /// after the first attempt.
        /// AppCfg.json may recommended updated connection parameters. The application may try to
        /// negotiate with the peripheral, but, eventually, it may need to request the peripheral 
        /// defiend connection parameters (as configured in its AppCfg via FWSC). In this case, 
        /// m_isConnParamsAccepted guards against multiple nested requests.
        /// </summary>
        private static bool m_isConnParamsAccepted = false;
        // Serialises event processing between timer callbacks and frame check-ins
        private static readonly object fsmLock = new object();

        /// <summary>
        /// received current security information type
        /// </summary>
        private static byte m_secInfoVersion = 0;

        /// <summary>
        /// define current connection state
        /// </summary>
        internal static ConnectionState ConnectionState;

        /// <summary>
        /// define invalid StateTransitionTable cell value
        /// -1 means for current connection state an event 
        /// is considered not valid.
        /// The event is ignored and a log entry is written.
        /// </summary>
        private const int INV = -1;

        /// <summary>
        /// define all stateTransitionTable singals with execution value
        /// (stateTransitionTable indexes are the values from the respective enums )
        ///  please see blecommproxy_sm.png
        /// </summary>
        private const int DISC = 0;
        private const int CONT = 1;
        private const int ROLE = 2;
        private const int NSEC = 3;
        private const int ENCR = 4;
        private const int AUTH = 5;
        private const int CAUTH = 6;

        /// <summary>
        /// state transition table
        /// 
        /// connection state State x State
        /// connection state events     Event x State
        /// 
        ///         0   1   2   3   4   5   6   Invalid
        /// 0       D,  C   *   *   *   *   *   *
        /// 1       *   *   R   *   *   *   *   *
        /// 2       *   *   *   N   *   *   *   *
        /// 3       *   *   *   N   E   *   *   *
        /// 4       *   *   *   *   *   A   *   *
        /// 5       !   !   !   !   !   !   !   !
        /// 6       *   *   R   N   E   A   *   *
        /// 7       *   *   R   N   E   A   CA  *
        /// 8       *   *   R   N   E   A   CA  *
        /// 9       *   *   *   *   *   CA  *   *
        /// 10Inv   *   *   *   *   *   *   *   *
        /// </summary>
        private static int[,] stateTransitionTbl = new int[,] {  {CONT, INV, INV, INV, INV, INV,  INV},
                                                             {INV, ROLE, INV, INV, INV, INV, INV},
                                                             {INV, INV, NSEC, INV, INV, INV, INV},
                                                             {INV, INV, ENCR, ENCR, ENCR, INV, INV},
                                                             {INV, INV, INV, INV, AUTH, INV, INV},
                                                             {DISC, DISC, DISC, DISC, DISC, DISC, DISC},
                                                             {INV, INV, ROLE, NSEC, ENCR, AUTH, INV},
                                                             {INV, INV, ROLE, NSEC, ENCR, AUTH, CAUTH},
                                                             {INV, INV, ROLE, NSEC, ENCR, CAUTH, CAUTH},
                                                             {INV, INV, INV, INV, INV, CAUTH, INV}};

        /// <summary>
        /// state transition action
        /// </summary>
        private delegate void TransitionAction();

        /// <summary>
        /// define all action call
        /// </summary>
        private static TransitionAction trans_0_0_1 = trans_disconnected_connected_connected;
        private static TransitionAction trans_1_1_2 = trans_connected_communication_role;

        private static TransitionAction trans_2_2_3 = trans_role_nonsecure_nosecure;
        private static TransitionAction trans_2_3_3 = trans_role_authentication_authenticated;

        private static TransitionAction trans_3_3_4 = trans_nonsecure_authentication_authenticated;

        private static TransitionAction trans_4_3_3 = trans_authenticated_authentication_authenticated;
        private static TransitionAction trans_4_4_5 = trans_authenticated_authorization_authorized;
        
        private static TransitionAction trans_1_5_5 = trans_disc;     // from disconnection_in_progress direct to exit state
        private static TransitionAction trans_2_5_5 = trans_disc;
        private static TransitionAction trans_3_5_5 = trans_disc;
        private static TransitionAction trans_4_5_5 = trans_disc;
        private static TransitionAction trans_5_5_5 = trans_disc;
        private static TransitionAction trans_6_5_5 = trans_disc;

        private static TransitionAction trans_2_6_2 = trans_role_deviceinfo_role;

        private static TransitionAction trans_5_7_5 = trans_authorized_connparamsupdate_authorized;
        private static TransitionAction trans_5_8_6 = trans_authorized_connparamsconfirm_cauthorized;
        private static TransitionAction trans_5_9_6 = trans_authorized_connparamstimeout_authorized;

        /// <summary>
        /// state transition action table
        /// </summary>
        private static TransitionAction[,] stateTransitionActTbl = new TransitionAction[,]
        { {trans_0_0_1, null, null, null, null, null, null},
          {null, trans_1_1_2, null, null, null, null, null},
          {null, null, trans_2_2_3, null, null, null, null},
          {null, null, trans_2_3_3, trans_3_3_4, trans_4_3_3, null, null},
          {null, null, null, null, trans_4_4_5, null, null},
          {null, trans_1_5_5, trans_2_5_5, trans_3_5_5, trans_4_5_5, trans_5_5_5, trans_6_5_5},
          {  null, null, trans_2_6_2, null, null, null, null},
          {  null, null, null, null,     null, trans_5_7_5, null},
          {  null, null, null, null,     null, trans_5_8_6, null},
          {  null, null, null, null,     null, trans_5_9_6, null}
        };

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static BleConnectionStateMachine Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new BleConnectionStateMachine();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private BleConnectionStateMachine()
        {
            connParamsRequestTimer = new System.Timers.Timer();
            // Timer fires once (AutoReset false) and runs on a thread-pool thread, so processEvent
            // can run alongside check-ins from the BLE side.
            connParamsRequestTimer.Elapsed += new ElapsedEventHandler(onConnParamsRequestTimeout);

            connParamsRequestTimer.AutoReset = false;
            connParamsRequestTimer.Enabled = false;

            reset();
        }

        /// <summary>
        /// onConnParamsRequestTimeout 
        /// used to detect situation where the reqired connection parameters did not received 
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Elapsed Event</param>
        private static void onConnParamsRequestTimeout(Object sender, ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("(CFSM).onConnParamsRequestTimeout",TraceListener.SecurityEventType.Invalid); 

            // Marks parameters accepted so a later update does not start another request once the
            // timeout event has been raised.
            m_isConnParamsAccepted = true;
            processEvent(ConnectionStateEvent.BleConnParamsRequestTimeout);
        }

        /// <summary>
        /// process event, action order:
        ///             action
        ///             exit state action
        ///             enter state action
        ///         which can lead to:
        ///             trans_authorized_connparamsupdate_authorized
        ///             trans_authorized_connparamsconfirm_cauthorized
        ///     and the last call expose the action results
        /// </summary>
        /// <param name="eventId">Event</param>
        private static void processEvent(ConnectionStateEvent eventId)
        {
            lock (fsmLock)
            {
                int entrstate = (int)ConnectionState;
                int exitstate = (int)ConnectionState;
                int evt = (int)eventId;
                int testState = stateTransitionTbl[evt, entrstate];
                TransitionAction action = null; 

                // With no device entry, every event is dropped, including after trans_disc until reset
                // supplies a new device.
                if (m_deviceEntry == null)
                    return;

                if (testState == INV)
                {
                    BLECommProxyTrace.TraceDebug("(CFSM).processEvent: Invalid State Transition [" + ConnectionState.ToString() + "] via event[" + eventId.ToString() + "]",TraceListener.SecurityEventType.Invalid);
                    return;
                }
                // else need to convert back to enum rep since testState was cast to int for comparisons
                BLECommProxyTrace.TraceDebug("(CFSM).processEvent: State Transition [" + ((ConnectionState)exitstate).ToString() + "] via event [" + eventId.ToString() + "] to [" + ((ConnectionState)testState).ToString() + "]",TraceListener.SecurityEventType.Invalid);
                // The new state is set before the action runs, so an action that raises another event
                // is checked against the new state. Example: Authenticated plus BleAuthorization sets
                // Authorized, and the action may then raise BleConnParamsConfirm from Authorized.
                ConnectionState = (ConnectionState)testState;

                // The action is looked up by the old state, so it describes the edge taken and not the
                // state entered.
                if ((action = stateTransitionActTbl[evt, exitstate]) != null)
                {
                    action();
                }
            }

            return; // success
        }

        /// <summary>
        /// initialize security information
        /// </summary>
        private static void trans_disconnected_connected_connected()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_disconnected_connected_connected"))
            {
                m_isAuthenticated = false;
                m_isConnParamsAccepted = false;
                m_secInfoVersion = 0x0;
                set_communication_role();
            }
        }

        /// <summary>
        /// call on communication_role transaction
        /// </summary>
        private static void trans_connected_communication_role()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_connected_communication_role"))
            {
                get_security_information();
            }
        }

        /// <summary>
        /// call on communication_role transaction
        /// </summary>
        private static void trans_role_nonsecure_nosecure()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_role_nonsecure_nosecure"))
            {
                DeviceManagerInternal.Instance.onDeviceConnected(false);
            }
        }

        /// <summary>
        /// call on communication_role transition
        /// </summary>
        private static void trans_role_authentication_authenticated()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_role_autentication_authenticated"))
            {
                set_authorization_code();
            }
        }

        /// <summary>
        /// call on nonsecure_role transition
        /// </summary>
        private static void trans_nonsecure_authentication_authenticated()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_nonsecure_authentication_authenticated"))
            {
                set_authorization_code();
            }
        }

        /// <summary>
        /// call on authentication transition
        /// </summary>
        private static void trans_authenticated_authentication_authenticated()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_authenticated_autentication_authenticated"))
            {
                set_authorization_code();
            }
        }

        /// <summary>
        /// call on authentication transaction
        /// </summary>
        private static void trans_authenticated_authorization_authorized()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_authenticated_authorization_authorized"))
            {
                // Security info version 1 relies on the timer or a later check-in; parameters are
                // never checked or requested directly here.
                if (m_secInfoVersion == 1) // i.e. Backwards compatibility where FS which has fw version 12.X or below. This retains the use of timer
                {
                    if (!m_isConnParamsAccepted)
                    {
                        connParamsRequestTimer.Interval = DeviceManagerInternal.writeDataTimeoutPeriod;
                        connParamsRequestTimer.Start();
                    }
                }
                else
                {
                    // Parameters that are already acceptable confirm at once; otherwise the
                    // configured ones are requested a single time, guarded by
                    // m_isConnParamsAccepted.
                    if (DeviceManagerInternal.isConnParamsAcceptable())
                    {
                        m_isConnParamsAccepted = true;
                        processEvent(ConnectionStateEvent.BleConnParamsConfirm);
                    }
                    else
                    {
                        if (!m_isConnParamsAccepted)
                        {
                            set_connection_params();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// call on connparamsupdate transaction
        /// </summary>
        private static void trans_authorized_connparamsupdate_authorized()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_authorized_connparamsupdate_authorized"))
            {
                // Stops any pending timeout so it cannot raise another event after this update is
                // handled.
                connParamsRequestTimer.Stop();
                if (DeviceManagerInternal.isConnParamsAcceptable())   
                {
                    m_isConnParamsAccepted = true;
                    processEvent(ConnectionStateEvent.BleConnParamsConfirm);
                }
                else
                {
                    if (!m_isConnParamsAccepted)
                    {
                        set_connection_params();
                    }
                }
            }
        }

        /// <summary>
        /// call on connoarmsconfirm transaction
        /// </summary>
        private static void trans_authorized_connparamsconfirm_cauthorized()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_authorized_connparamsconfirm_cauthorized"))
            {
                connParamsRequestTimer.Stop();
                // Reports a secure connection only once parameters are confirmed; a timeout also
                // ends in a secure connection report.
                DeviceManagerInternal.Instance.onDeviceConnected(true);
            }
        }

        /// <summary>
        /// call on connparamstimeout transaction 
        /// </summary>
        private static void trans_authorized_connparamstimeout_authorized()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_authorized_connparamstimeout_authorized"))
            {
                DeviceManagerInternal.Instance.onDeviceConnected(true);
            }
        }

        /// <summary>
        /// call on disconnection within 1.5.5 at exit state
        /// </summary>
        private static void trans_disc()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_disc"))
            {
                // Clearing the entry makes processEvent ignore every later event until reset sets
                // a device.
                m_deviceEntry = null;
                return;
            }
        }

        /// <summary>
        /// call on deviceinfor transaction
        /// </summary>
        private static void trans_role_deviceinfo_role()
        {
            using (TraceDebug trace = new TraceDebug("(CFSM).trans_role_deviceinfo_role"))
            {
                // Device info arriving in Role state sends the flow down the authenticated or
                // non-secure path, based on the flag from the security information check-in.
                if (m_isAuthenticated)
                {
                    processEvent(ConnectionStateEvent.BleAuthentication);
                }
                else
                {
                    processEvent(ConnectionStateEvent.BleNonSecure);
                }
            }
        }

        /// <summary>
        /// Process BLE Connected event.
        /// </summary>
        public void connected()
        {
            processEvent(ConnectionStateEvent.BleConnected);
        }

        /// <summary>
        /// Process BLE Disconnected event
        /// </summary>
        /// <param name="status">Status</param>
        public void disconnected(CommProxyStatus status)
        {
            // The timer is stopped first so a pending timeout cannot raise an event once
            // disconnect processing has started.
            connParamsRequestTimer.Stop();

            processEvent(ConnectionStateEvent.BleDisconnected);
            DeviceManagerInternal.Instance.onDeviceDisconnected(status);
        }

        /// <summary>
        /// process security information write from FW
        /// </summary>
        /// <param name="data">Data</param>
        internal void securityInformation_checkin(byte[] data)
        {
            if (data == null || data.Length == 0)
                return;

            m_secInfoVersion = data[0];

            if (m_secInfoVersion == 1 || m_secInfoVersion == 2)
            {
                // Versions 1 and 2 accept only 13- or 24-byte payloads; any other length is
                // dropped, and the version byte stays set.
                if (data.Length != 13 && data.Length != 24)
                    return;

                // Bit 0 of byte 3 marks authentication. The flag is only ever set here and is
                // cleared on connect or reset.
                if ((data[3] & 1) == 1)
                {
                    m_isAuthenticated = true;
                }
            }
            else
            {
                // Unknown versions reset the version to 0 and are ignored.
                m_secInfoVersion = 0;
                return;
            }

            // Dereferences m_deviceEntry with no null check, so it depends on reset having
            // supplied a device.
            m_deviceEntry.setSecurityInfo(data);

            if (m_deviceEntry.FirmwareAppType != FirmwareApplicationType.Unknown)
            {
                if (m_isAuthenticated)
                {
                    processEvent(ConnectionStateEvent.BleAuthentication);
                }
                else
                {
                    processEvent(ConnectionStateEvent.BleNonSecure);
                }
            }
            else
            {
                // Until the firmware app type is known, this waits 1 s on the caller's thread and
                // asks for security information again, repeating on each reply.
                System.Threading.Thread.Sleep(1000);
                get_security_information();
            }
        }

        /// <summary>
        /// process device information write from FW
        /// </summary>
        /// <param name="fwAppType">FwAppType</param>
        /// <param name="fwVersion">FwVersion</param>
        internal void deviceInformation_checkin(FirmwareApplicationType fwAppType, String fwVersion)
        {
            m_deviceEntry.onFirmwareAppTypeUpdate(fwAppType, fwVersion, null);

            processEvent(ConnectionStateEvent.BleDeviceInfo);
        }

        /// <summary>
        /// process resync notification from FW only call when discnnet resync is in progress
        /// </summary>
        public void authentication_checkin()
        {
            processEvent(ConnectionStateEvent.BleAuthentication);
        }

        /// <summary>
        /// process communication role notification from FW
        /// </summary>
        internal void communicationRole_checkin()
        {
            processEvent(ConnectionStateEvent.BleCommunicationRole);
        }

        /// <summary>
        /// process authorization notification from FW
        /// </summary>
        internal void authorization_checkin()
        {
            processEvent(ConnectionStateEvent.BleAuthorization);
        }

        /// <summary>
        /// process connection parameters write from FW
        /// </summary>
        internal static void connparams_checkin()
        {
            // Check-ins outside Authorized are ignored. An unacceptable set keeps the state
            // unchanged and waits for the next check-in or the timer.
            if (ConnectionState != ConnectionState.Authorized)
                return;

            if (DeviceManagerInternal.isConnParamsAcceptable())   // connection parameters are accepted
            {
                m_isConnParamsAccepted = true;
                processEvent(ConnectionStateEvent.BleConnParamsConfirm);
            }
            // else, keep trying
        }

        /// <summary>
        /// Reset to disconnected state
        /// </summary>
        internal void reset(DeviceEntryInternal device = null)
        {
            // Clears per-connection flags and sets the entry that processEvent requires; the timer
            // is left running.
            m_isConnParamsAccepted = false;
            m_secInfoVersion = 0x0;
            m_isAuthenticated = false;
            m_deviceEntry = device;

            ConnectionState = ConnectionState.Disconnected;
        }

        /// <summary>
        /// set communication role over BLE GATT
        /// 
        /// roleType:
        ///     NSEC 
        ///     SEC
        /// </summary>
        private static void set_communication_role()
        {
            byte[] nonsecure = { 0x04, 0x0, 0x0  };
            byte roleSession = (byte)DeviceManagerInternal.curSessionType;
            byte roleAppType = (byte)m_deviceEntry.connectionSetup.ExternalAppRoleType;
            // Byte 1 is the session type plus the app role type, cut to a byte, so the two values
            // must not overlap. Example: 0x10 + 0x02 gives 0x12.
            nonsecure[1] = (byte)(roleSession + roleAppType);
            nonsecure[2] = (byte)m_deviceEntry.connectionSetup.BondCategoryType;

            // Sent on the non-secure channel without waiting, since security has not been set up
            // yet.
            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, nonsecure, nonsecure.Length, Constants.DontWaitForResponse, Channel.NonSecure, Constants.DontCheckState, false, KeyType.NO_KEY);
        }

        /// <summary>
        /// get security information
        /// </summary>
        private static void get_security_information()
        {
            byte[] req = { 0x05 };

            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, req, req.Length, Constants.DontWaitForResponse, Channel.NonSecure, Constants.DontCheckState, false, KeyType.NO_KEY);
        }

        /// <summary>
        /// set authentication code
        /// </summary>
        private static void set_authorization_code()
        {
            byte[] seed = m_deviceEntry.getAuthorizationCode();
            byte[] authcmd = new byte[seed.Length + 1];

            // Command byte 0x15 is followed by the authorization code; an empty code sends only
            // this one byte.
            authcmd[0] = 0x15;
            for (int i = 0; i < seed.Length; i++)
            {
                authcmd[i + 1] = seed[i];
            }

            // Sent on the secure channel, unlike the role and security-info requests.
            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, authcmd, authcmd.Length, Constants.DontWaitForResponse, Channel.Secure, Constants.DontCheckState, false, KeyType.NO_KEY);
        }

        /// <summary>
        /// set connection parameters
        /// </summary>
        private static void set_connection_params()
        {
            // The timer starts before the request, so a reply that never comes still produces
            // BleConnParamsRequestTimeout.
            connParamsRequestTimer.Interval = DeviceManagerInternal.writeDataTimeoutPeriod;
            connParamsRequestTimer.Start(); 
            DeviceManagerInternal.setConfiguredConnParams();        
        }

        /// stop timer
        internal static void exit()
        {
            // Disabling and stopping leave the timer idle; it can still be started again by
            // set_connection_params.
            connParamsRequestTimer.Enabled = false;
            connParamsRequestTimer.Stop();
        }
    }
}
