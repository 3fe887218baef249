/*
 * Drives one connected BLE device through connection, identity exchange, bonding, session-key
 * setup, security information, connection parameters and OS bonding, using two tables indexed by
 * event and current state. Device check-in methods, timer callbacks and transition actions all
 * feed events into processEvent, which looks up the next state, stores it, then runs the action
 * for that event and the state being left. State, the active device entry, flags and the four
 * one-shot timers are static and shared by every method. reset must assign a device entry before
 * events have any effect, and the Instance getter must have run once so the timers exist. Actions
 * may raise further events re-entrantly under the same lock.
 */
namespace DordaTec
{
    using System;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Timers;
    using System.Text;
    using Timer = System.Timers.Timer;
    using static DeviceManagerInternal;
    using System.Linq;

    internal class NGQConnectionStateMachine
    {
        // Lock for singleton operations
        internal static readonly object padlock = new object();
        /// <summary>
        /// Lazily created singleton; its constructor is what creates the static timers that the
        /// static methods below dereference.
        /// </summary>
        private static NGQConnectionStateMachine? instance = null;
        /// <summary>
        /// Device whose connection is being driven; set by reset and cleared by trans_disc, and
        /// processEvent drops every event while it is null.
        /// </summary>
        private static DeviceEntryInternal? m_pDeviceEntry = null;
        /// <summary>
        /// Its integer value is used directly as the column index into both tables, so the enum's
        /// values must line up with DISC through BCSEC.
        /// </summary>
        internal static NGQConnectionState m_ConnectionState = NGQConnectionState.NGQDisconnected;
        /// <summary>
        /// Cleared on reset, on the first connected transition and on agent-ready.
        /// </summary>
        internal static bool m_isBonded = false;
        /// <summary>
        /// Version byte from the last security-information frame: 2, 3 or 4 when accepted, reset to
        /// 0 on reset, connect, agent-ready and an unknown version.
        /// </summary>
        internal static byte m_secInfoVersion = 0;
        /// <summary>
        /// All four timers are one-shot (AutoReset false): each Start fires Elapsed once on a
        /// thread-pool thread, and callers set Interval before every Start.
        /// </summary>
        private static Timer? connParamsRequestTimer = null;
        private static Timer? connectFSMTimer = null;
        private static Timer? setIdentityFSMTimer = null;
        private static Timer? osBondCheckTimer = null;

        public static NGQConnectionStateMachine Instance
        {
            get
            {
                // Creation happens under padlock so concurrent first callers share one instance
                // and the timers are built only once.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new NGQConnectionStateMachine();
                    }
                    return instance;
                }
            }
        }

        private NGQConnectionStateMachine()
        {
            // Timers start disabled; they run only when a transition action sets an interval and
            // calls Start.
            connParamsRequestTimer = new Timer();
            connParamsRequestTimer.Elapsed += onConnParamsRequestTimeout;
            connParamsRequestTimer.AutoReset = false;
            connParamsRequestTimer.Enabled = false;

            connectFSMTimer = new Timer();
            connectFSMTimer.Elapsed += onConnectFSMTimeout;
            connectFSMTimer.AutoReset = false;
            connectFSMTimer.Enabled = false;

            setIdentityFSMTimer = new Timer();
            setIdentityFSMTimer.Elapsed += onSetIdentityFSMTimeout;
            setIdentityFSMTimer.AutoReset = false;
            setIdentityFSMTimer.Enabled = false;

            osBondCheckTimer = new Timer();
            osBondCheckTimer.Elapsed += onOSBondCheckTimeout;
            osBondCheckTimer.AutoReset = false;
            osBondCheckTimer.Enabled = false;
        }

        #region Timer Callbacks
        /// <summary>
        /// Fires writeDataTimeoutPeriod ms after connection parameters were requested. If a
        /// check-in has accepted them meanwhile it raises the confirm event instead of the timeout,
        /// so both paths end in connection_params_secureconnected.
        /// </summary>
        private void onConnParamsRequestTimeout(object? sender, ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("(NGQCFSM).onConnParamsRequestTimeout", TraceListener.SecurityEventType.Invalid);
            if (m_isConnParamsAccepted)
            {
                processEvent(NGQConnectionStateEvent.NGQConnParamsConfirm);
            }
            else
            {
                processEvent(NGQConnectionStateEvent.NGQConnParamsRequestTimeout);
            }
        }

        /// <summary>
        /// Fires 500 ms after the first connected transition if nothing stopped it, raising
        /// agent-ready itself so identity setup proceeds even without an agent-ready frame.
        /// </summary>
        private void onConnectFSMTimeout(object? sender, ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("(NGQCFSM).onConnectFSMTimeout", TraceListener.SecurityEventType.Invalid);
            processEvent(NGQConnectionStateEvent.NGQAgentReadyEvent);
        }

        /// <summary>
        /// Resends the identity frame built by set_identification_role. The timer is not restarted
        /// here, so one retry is made per Start.
        /// </summary>
        private void onSetIdentityFSMTimeout(object? sender, ElapsedEventArgs e)
        {
            // set identity again if confirm is not received.
            var pConnectionSetup = (NGQConnectionSetup)m_pDeviceEntry.connectionSetup;
            // Layout: a fixed leading byte, the role byte, then the public identity record from
            // offset 2; a 64-byte record gives a send length of 66. A record longer than 254 bytes
            // does not fit the 256-byte buffer and makes Array.Copy throw.
            var buffer = new byte[256];
            buffer[0] = (byte)0x04;
            buffer[1] = (byte)pConnectionSetup.ExternalAppRoleType;
            Array.Copy(pConnectionSetup.PublicIdentityRecord, 0, buffer, 2, pConnectionSetup.PublicIdentityRecord.Length);
            // Sent without waiting for a response or checking state; the reply comes back through
            // communicationRole_checkin, which stops the retry timer.
            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, buffer, pConnectionSetup.PublicIdentityRecord.Length + 2, Constants.DontWaitForResponse, Channel.NonSecure, Constants.DontCheckState, false, KeyType.NO_KEY);

        }
        /// <summary>
        /// The resulting event leads to trans_secured_osbondedtimeout_bcsecured, which decides from
        /// bondStatus whether pairing still completes.
        /// </summary>
        private void onOSBondCheckTimeout(object? sender, ElapsedEventArgs e)
        {
            BLECommProxyTrace.TraceDebug("(NGQCFSM).onOSBondCheckTimeout", TraceListener.SecurityEventType.Invalid);
            processEvent(NGQConnectionStateEvent.NGQMobileOSBondConfirmTimeout);
        }

        #endregion Timer Callbacks

        /// <summary>
        /// Taken under fsmLock so it cannot interleave with an event being processed; forcing
        /// Disconnected means the next connected event starts the table from column 0.
        /// </summary>
        public void reset(DeviceEntryInternal pDevice)
        {
            lock (fsmLock)
            {
                m_isBonded = false;
                m_isIdentitySet = false;
                m_secInfoVersion = 0;
                m_pDeviceEntry = pDevice;
                m_ConnectionState = NGQConnectionState.NGQDisconnected;
            }
        }


        #region transition handlers

        /// <summary>
        /// Takes no arguments; every handler works through the static fields.
        /// </summary>
        private delegate void TransitionAction();

        /// <summary>
        /// Column indices of both tables; INV in the next-state table means the event is rejected
        /// in that state.
        /// </summary>
        const int INV = -1;  // invalid state
        const int DISC = 0;  // disconnected
        const int CONT = 1;  // connected
        const int NSEC = 2;  // non-secure
        const int BOND = 3;  // bonded
        const int SINIT = 4;  // session init
        const int SCONN = 5;  // session-connected
        const int SEC = 6;   // secure
        const int CSEC = 7;  // csecure
        const int BCSEC = 8;  // bcsecure

        /// <summary>
        /// Row is the event's integer value, column the current state's. In CONT (column 1), row 1
        /// gives NSEC; row 6 sends every state to DISC; row 7 leaves each state as it is except
        /// DISC, which becomes CONT; row 8 moves SEC to CSEC.
        /// </summary>
        private static readonly int[,] stateTransitionTbl = {
      /* state:   DISC    CONT    NSEC    BOND    SINIT   SCONN   SEC     CSEC    BCSEC       event:   */
      /* 0 */    {    CONT,   CONT,   INV,    INV,    INV,    INV,    INV,    INV,    INV     }, // t_disconnected_connected_connected
      /* 1 */    {    INV,    NSEC,   INV,    INV,    INV,    INV,    INV,    INV,    INV     }, // t_connected_nonsecure_nosecure
      /* 2 */    {    INV,    BOND,   BOND,   BOND,   INV,    INV,    INV,    INV,    INV     }, // t_nosecure_bonded_bond_when_relationshipexists_only
      /* 3 */    {    INV,    INV,    INV,    SINIT,  INV,    INV,    INV,    INV,    INV     }, // t_bond_sess_init_bond_when_relationshipexists_only
      /* 4 */    {    SCONN,  SCONN,  INV,    INV,    SCONN,  INV,    INV,    INV,    INV     }, // t_session_init_session_connected_when_sessionkeyneeded_only
      /* 5 */    {    INV,    INV,    INV,    INV,    INV,    SEC,    INV,    INV,    INV     }, // t_session_connected_securityinfo_and_readattributes_commroles
      /* 6 */    {    DISC,   DISC,   DISC,   DISC,   DISC,   DISC,   DISC,   DISC,   DISC    }, // connection error, disconnect
      /* 7 */    {    CONT,   CONT,   NSEC,   BOND,   SINIT,  SCONN,  SEC,    CSEC,   BCSEC   }, // t_any_conn_params_request_timeout
      /* 8 */    {    INV,    CONT,   NSEC,   BOND,   SINIT,  SCONN,  CSEC,   CSEC,   BCSEC   }, // t_any_agentready_connected_connected
      /* 9 */    {    INV,    INV,    INV,    INV,    INV,    INV,    CSEC,   INV,    INV     }, // t_secure_connparamsconfirm_csecured
      /* 10 */   {    INV,    INV,    INV,    INV,    INV,    INV,    INV,    BCSEC,  INV     }, // t_csecured_osbondedconfirm_bcsecured
      /* 11 */   {    INV,    INV,    INV,    INV,    INV,    INV,    INV,    BCSEC,  INV     }, // t_csecured_osbondedtimeout_bcsecured
    };    /* state:   DISC    CONT    NSEC    BOND    SINIT   SCONN   SEC     CSEC    BCSEC   */

        /// <summary>
        /// These fields must stay above stateTransitionActTbl: static initializers run in textual
        /// order, so a delegate declared later would still be null when copied into the table. The
        /// action table is indexed by [event, previous state] and a null cell changes state with no
        /// action; row 2 is all null, and every disconnect cell except DISC uses trans_disc.
        /// </summary>
        private static TransitionAction trans_0_0_1 = trans_disconnected_connected_connected;
        private static TransitionAction trans_1_1_2 = trans_connected_nonsecure_nosecure;
        private static TransitionAction trans_3_3_4 = trans_bonded_sessionkey_sessioninit;
        private static TransitionAction trans_1_4_5 = trans_agentready_sessionconnected_sessionconnected;
        private static TransitionAction trans_0_4_5 = trans_agentready_sessionconnected_sessionconnected;
        private static TransitionAction trans_4_4_5 = trans_sessioninit_sessionconnected_sessionconnected;
        private static TransitionAction trans_5_5_6 = trans_sessionconnected_securityinfo_secureconnected;
        private static TransitionAction trans_1_6_0 = trans_disc;
        private static TransitionAction trans_2_6_0 = trans_disc;
        private static TransitionAction trans_3_6_0 = trans_disc;
        private static TransitionAction trans_4_6_0 = trans_disc;
        private static TransitionAction trans_5_6_0 = trans_disc;
        private static TransitionAction trans_6_6_0 = trans_disc;
        private static TransitionAction trans_7_6_0 = trans_disc;
        private static TransitionAction trans_8_6_0 = trans_disc;
        private static TransitionAction trans_0_1_1 = trans_agentrready;
        private static TransitionAction trans_1_7_1 = trans_agentrready;
        private static TransitionAction trans_6_8_7 = trans_secured_connparamsconfirm_csecured;
        private static TransitionAction trans_6_9_6 = trans_secured_connparamstimeout_secured;
        private static TransitionAction trans_6_9_7 = trans_secured_connparamstimeout_secured;
        private static TransitionAction trans_7_10_8 = trans_secured_osbonded_bcsecured;
        private static TransitionAction trans_7_11_8 = trans_secured_osbondedtimeout_bcsecured;

        // Table with action to be taken on state transition
        private static readonly TransitionAction[,] stateTransitionActTbl = {
            { trans_0_0_1, trans_0_1_1, null, null, null, null, null, null, null } ,
            { null, trans_1_1_2, null, null, null, null, null, null, null } ,
            { null, null, null, null, null, null, null, null, null } ,
            { null, null, null, trans_3_3_4, null, null, null, null, null } ,
            { trans_0_4_5, trans_1_4_5, null, null, trans_4_4_5, null, null, null, null } ,
            { null, null, null, null, null, trans_5_5_6, null, null, null } ,
            { null, trans_1_6_0, trans_2_6_0, trans_3_6_0, trans_4_6_0, trans_5_6_0, trans_6_6_0, trans_7_6_0, trans_8_6_0 } , //disc
            { null, trans_1_7_1, null, null, null, null, null, null, null } , //timeout
            { null, null, null, null, null, null, trans_6_8_7, null, null } , //trans_secured_connparamsconfirm_csecured
            { null, null, null, null, null, null, trans_6_9_7, null, null } ,
            { null, null, null, null, null, null, null, trans_7_10_8, null } , //trans_csecured_osbondedconfirm_bcsecured
            { null, null, null, null, null, null, null, trans_7_11_8, null } , //trans_csecured_osbondedtimeout_bcsecured
        };

        #endregion transition handlers
        /// <summary>
        /// Set when connection parameters were judged acceptable; read by the request-timer
        /// callback to choose confirm over timeout.
        /// </summary>
        private static bool m_isConnParamsAccepted = false;
        // Serialises event processing between timer callbacks and frame check-ins
        private static readonly object fsmLock = new object();
        /// <summary>
        /// Reads the next state from [event, current state], rejects INV without changing anything,
        /// stores the new state, then runs the action from [event, previous state]. Example:
        /// Disconnected plus event 0 becomes Connected and runs
        /// trans_disconnected_connected_connected, which arms the 500 ms timer.
        /// </summary>
        private static void processEvent(NGQConnectionStateEvent eventId)
        {
            // Monitor locks are re-entrant, so actions that raise another event on the same thread
            // nest inside this lock and see the already-updated state; other threads wait until
            // the whole chain finishes.
            lock (fsmLock)
            {
                var currState = (int)m_ConnectionState;
                var prevState = currState;
                var currEvent = (int)eventId;
                var nextState = stateTransitionTbl[currEvent, currState];

                TransitionAction? action = null;

                // Checked before any change: with no device entry, before reset or after
                // trans_disc, every event is dropped without a trace.
                if (m_pDeviceEntry == null)
                {
                    return;
                }
                if (nextState == INV)
                {
                    BLECommProxyTrace.TraceDebug("(NGQCFSM).processEvent: Invalid State Transition [" + m_ConnectionState.ToString() + "] via event[" + eventId.ToString() + "]", TraceListener.SecurityEventType.Invalid);
                    return;
                }

                BLECommProxyTrace.TraceDebug("(NGQCFSM).processEvent: State Transition [" + ((NGQConnectionState)prevState).ToString() + "] via event [" + eventId.ToString() + "] to [" + ((NGQConnectionState)nextState).ToString() + "]", TraceListener.SecurityEventType.Invalid);

                // Next state becomes current state
                m_ConnectionState = (NGQConnectionState)nextState;

                // Uses the previous state as the column; running after the state is stored means a
                // nested event starts from the new state.
                if ((action = stateTransitionActTbl[currEvent, prevState]) != null)
                {
                    action();
                }
            }
        }
        /// <summary>
        /// Handles an agent-ready frame. For a frame of at least 31 bytes it reads the persistent
        /// flag and a little-endian message counter from bytes 5 to 8, so 10 00 00 00 gives 16. A
        /// null or short frame leaves the counter at UInt32.MaxValue, which disables the resync
        /// path.
        /// </summary>
        public void reset_agent_ready(DeviceEntryInternal pDevice, byte[] frame)
        {
            bool persistentState = false;
            uint msgCounter = UInt32.MaxValue;
            if ((frame != null) && (frame.Length >= 31))
            {
                persistentState = (frame[15] == 0x01) ? true : false; // bit0 of flags
                msgCounter = (UInt32)((UInt32)(frame[5]) | ((UInt32)(frame[6]) << 8) | ((UInt32)(frame[7]) << 16) | ((UInt32)(frame[8]) << 24));
            }
            // Resync is tried only when the manager needs no counter resync, the flag is set, a
            // counter was read and identity has not yet been sent on this connection. Success
            // raises session-connected directly; every other case falls back to agent-ready.
            if (!DeviceManagerInternal.counterResyncNeeded & persistentState && msgCounter != UInt32.MaxValue && !m_isIdentitySet )
            {
                if (BleFrameParser.resyncEncryptionParams(frame))
                {
                    // Marking identity as set keeps trans_agentrready from sending the identity
                    // frame later on this connection.
                    m_isIdentitySet = true;

                    if (m_pDeviceEntry != null)
                    {
                        BLECommProxyTrace.TraceDebug("session key resynchronized", TraceListener.SecurityEventType.SessionKey);
                    }
                    processEvent(NGQConnectionStateEvent.NGQSessionConnectedEvent);
                }
                else
                {
                    processEvent(NGQConnectionStateEvent.NGQAgentReadyEvent);
                }
            }
            else
            {
                processEvent(NGQConnectionStateEvent.NGQAgentReadyEvent);
            }
        }
        /// <summary>
        /// True once identity was sent, or skipped by resync, for the current connection; cleared
        /// by connected and trans_disc so trans_agentrready sends it at most once per connection.
        /// </summary>
        private static bool m_isIdentitySet = false;
        /// <summary>
        /// Sends the role and public identity record, then arms the retry timer for
        /// writeDataTimeoutPeriod + 100 ms; communicationRole_checkin stops it on a valid reply.
        /// Requires m_pDeviceEntry to be set.
        /// </summary>
        private static void set_identification_role()
        {
            var pConnectionSetup = (NGQConnectionSetup)m_pDeviceEntry.connectionSetup;
            if (pConnectionSetup != null)
            {
                var buffer = new byte[256];
                buffer[0] = (byte)0x04;
                buffer[1] = (byte)pConnectionSetup.ExternalAppRoleType;
                Array.Copy(pConnectionSetup.PublicIdentityRecord, 0, buffer, 2, pConnectionSetup.PublicIdentityRecord.Length);
                DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, buffer, pConnectionSetup.PublicIdentityRecord.Length + 2, Constants.DontWaitForResponse, Channel.NonSecure, Constants.DontCheckState, false, KeyType.NO_KEY);
                setIdentityFSMTimer.Interval = DeviceManagerInternal.writeDataTimeoutPeriod + 100;
                setIdentityFSMTimer.Start();
            }
            else
            {
                BLECommProxyTrace.TraceWarning("connectionSetup is null");
            }
        }
        /// <summary>
        /// Clears bond state and arms a 500 ms fallback that raises agent-ready if no earlier
        /// agent-ready transition stops it.
        /// </summary>
        internal static void trans_disconnected_connected_connected()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_disconnected_connected_connected", TraceListener.SecurityEventType.Invalid);
            m_isBonded = false;
            m_secInfoVersion = 0;
            connectFSMTimer.Interval = 500;
            connectFSMTimer.Start();
        }

        /// <summary>
        /// Stops the 500 ms fallback and, only the first time per connection, sends the identity
        /// frame.
        /// </summary>
        private static void trans_agentrready()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_agentrready", TraceListener.SecurityEventType.Invalid);
            connectFSMTimer.Stop();
            m_isBonded = false;
            m_secInfoVersion = 0;
            if (!m_isIdentitySet)
            {
                m_isIdentitySet = true;
                set_identification_role();
            }
        }
        /// <summary>
        /// Reports a non-secure connection, creates the bond from the setup's bond credential and
        /// private key, and for signed relationship records in Phase2 or later raises the bonded
        /// event at once, nested inside the current lock.
        /// </summary>
        private static void trans_connected_nonsecure_nosecure()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_role_nonsecure_nosecure", TraceListener.SecurityEventType.Invalid);

            DeviceManagerInternal.Instance.onDeviceConnected(false);

            var pConnectionSetup = (NGQConnectionSetup)((DeviceEntryNGQ)m_pDeviceEntry).connectionSetup;
            DeviceManagerInternal.createBond(m_pDeviceEntry, pConnectionSetup.BondCredential, pConnectionSetup.PrivateKey);

            if (pConnectionSetup.IdentityRecordType == NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Relationship)
            {
                //Signed Id - don't wait for version so that traces are complete
                if (CredentialParser.phase >= ProvisionPhase.Phase2)
                {
                    processEvent(NGQConnectionStateEvent.NGQBondedEvent);
                }
            }
        }

        /// <summary>
        /// Builds a 33-byte session-init request: a type byte, the 16-byte session key rotated, and
        /// the first 16 bytes of a fresh random value, sent under the relationship key.
        /// ENCRYPTION_KEY_SIZE must be at least 16 for that copy.
        /// </summary>
        private static void trans_bonded_sessionkey_sessioninit()
        {
            var pDevice = (DeviceEntryNGQ)m_pDeviceEntry;
            var rngCsp = RandomNumberGenerator.Create();

            // Kept on the device entry because sessionconnect_checkin compares the device's reply
            // against it.
            pDevice.m_randomVal = new byte[Constants.ENCRYPTION_KEY_SIZE];
            rngCsp.GetBytes(pDevice.m_randomVal);
            if (pDevice.m_randomVal == null)
            {
                BLECommProxyTrace.TraceError("Error in generating random value", TraceListener.SecurityEventType.Invalid);
            }
            else
            {
                // Rotation moves the last two bytes to the front: k0..k15 become k14, k15,
                // k0..k13. sessionconnect_checkin applies the same rotation to the reply.
                var swappedSessionKey = new byte[16];
                swappedSessionKey[0] = pDevice.m_sessionKey[14];
                swappedSessionKey[1] = pDevice.m_sessionKey[15];
                for (int i = 0; i < 14; i++)
                {
                    swappedSessionKey[i + 2] = pDevice.m_sessionKey[i];
                }
                var sessionInitRequest = new byte[33];
                sessionInitRequest[0] = (byte)IMDMessageType.SessionInitialization;
                Array.Copy(swappedSessionKey, 0, sessionInitRequest, 1, 16);
                Array.Copy(pDevice.m_randomVal, 0, sessionInitRequest, 17, 16);
                DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, sessionInitRequest, 33, Constants.DontWaitForResponse, Channel.NonSecure, false, true, KeyType.RELATIONSHIP_KEY);
            }
        }

        /// <summary>
        /// Sends the one-byte internal command under the session key; securityInformation_checkin
        /// also calls it to retry while the firmware type is still unknown.
        /// </summary>
        private static void trans_sessioninit_sessionconnected_sessionconnected()
        {
            var internalCommand = new byte[1] { 0x05 };
            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, internalCommand, 1, false, Channel.NonSecure, false, true, KeyType.SESSION_KEY);
        }

        /// <summary>
        /// Runs for the row-4 event in DISC or CONT: reports a non-secure connection, stops the 500
        /// ms fallback and sends the same one-byte command as
        /// trans_sessioninit_sessionconnected_sessionconnected.
        /// </summary>
        private static void trans_agentready_sessionconnected_sessionconnected()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_agentready_sessionconnected_sessionconnected", TraceListener.SecurityEventType.Invalid);
            DeviceManagerInternal.Instance.onDeviceConnected(false);

            connectFSMTimer.Stop();
            var internalCommand = new byte[1] { 0x05 };
            DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, internalCommand, 1, false, Channel.NonSecure, false, true, KeyType.SESSION_KEY);
        }

        /// <summary>
        /// If the current connection parameters are acceptable, raises the confirm event at once,
        /// nested; otherwise arms the request timer for writeDataTimeoutPeriod and asks for the
        /// configured parameters, leaving connparams_checkin or the timer to finish the step.
        /// </summary>
        private static void trans_sessionconnected_securityinfo_secureconnected()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_sessionconnected_securityinfo_secureconnected", TraceListener.SecurityEventType.Invalid);
            if (DeviceManagerInternal.isConnParamsAcceptable())
            {
                m_isConnParamsAccepted = true;
                processEvent(NGQConnectionStateEvent.NGQConnParamsConfirm);
            }
            else
            {
                connParamsRequestTimer.Interval = DeviceManagerInternal.writeDataTimeoutPeriod;
                connParamsRequestTimer.Start();
                m_isConnParamsAccepted = false;
                set_connection_params();
            }
        }
        /// <summary>
        /// Clearing the device entry makes processEvent ignore all further events until reset
        /// supplies a new one.
        /// </summary>
        private static void trans_disc()
        {
            BLECommProxyTrace.TraceInfo("(NGQCFSM).trans_disc", TraceListener.SecurityEventType.Invalid);
            m_pDeviceEntry = null;
            m_isIdentitySet = false;
        }

        /// <summary>
        /// Stops all timers without raising an event, leaving state and device entry unchanged.
        /// </summary>
        internal static void exit()
        {

            connParamsRequestTimer.Enabled = false;
            connParamsRequestTimer.Stop();
            connectFSMTimer.Stop();
            setIdentityFSMTimer.Stop();
            osBondCheckTimer.Stop();
        }

        /// <summary>
        /// The identity flag is cleared first so trans_agentrready sends identity again on this new
        /// link.
        /// </summary>
        internal static void connected()
        {
            m_isIdentitySet = false;
            processEvent(NGQConnectionStateEvent.NGQConnectedEvent);
        }

        /// <summary>
        /// Timers are stopped before the disconnect event so pending ones do not raise events for
        /// the old link after trans_disc; the manager is told last, once state is Disconnected.
        /// </summary>
        internal static void disconnected(CommProxyStatus status)
        {
            connParamsRequestTimer.Enabled = false;
            connParamsRequestTimer.Stop();
            connectFSMTimer.Stop();
            setIdentityFSMTimer.Stop();
            osBondCheckTimer.Stop();
            processEvent(NGQConnectionStateEvent.NGQDisconnectedEvent);
            DeviceManagerInternal.Instance.onDeviceDisconnected(status);
        }

        /// <summary>
        /// Accepts version 2, 3 or 4 with a length of 24, 27 or 44, in any pairing. An unknown
        /// version resets m_secInfoVersion to 0; a wrong length returns but keeps the version. data
        /// must hold at least one byte.
        /// </summary>
        internal static void securityInformation_checkin(byte[] data)
        {
            // parse frame. reset security information.
            m_secInfoVersion = data[0];
            if ((m_secInfoVersion == 2) || (m_secInfoVersion == 3) || (m_secInfoVersion == 4))
            {
                if ((data.Length != 24) && (data.Length != 27) && (data.Length != 44))
                {
                    return;
                }
            }
            else
            {
                m_secInfoVersion = 0;
                return;
            }

            m_pDeviceEntry.setSecurityInfo(data);

            // A known firmware type advances the state; otherwise the calling thread blocks for
            // one second, the session-key command is re-sent and no event is raised, so state is
            // unchanged until a later check-in.
            if (m_pDeviceEntry.FirmwareAppType != FirmwareApplicationType.Unknown)
            {
                processEvent(NGQConnectionStateEvent.NGQSecurityInfoEvent);
            }
            else
            {
                Thread.Sleep(1000);
                trans_4_4_5();
            }
        }
        internal static void authentication_checkin()
        {
            processEvent(NGQConnectionStateEvent.NGQBondedEvent);
        }

        /// <summary>
        /// Handles the identity reply. Only when parsing and verification both succeed is the retry
        /// timer stopped and the relationship state taken from the low two bits of data[0], so 0x06
        /// gives 2. The result either raises the non-secure or bonded event or leaves a failure
        /// status, and any failure disconnects the device.
        /// </summary>
        internal static void communicationRole_checkin(byte[] data)
        {
            if ((m_pDeviceEntry == null) || (m_pDeviceEntry.connectionSetup == null))
            {
                BLECommProxyTrace.TraceWarning("m_pDeviceEntry or m_pDeviceEntry.connectionSetup is null");
                return;
            }
            var pConnectionSetup = (NGQConnectionSetup)((DeviceEntryNGQ)m_pDeviceEntry).connectionSetup;
            var status = CredentialParser.processFrame(data, data.Length);
            if (status == CommProxyStatus.Success)
            {
                status = CredentialParser.verifyCredentials();
                if (status != CommProxyStatus.Success)
                {
                    BLECommProxyTrace.TraceInfo("(NGQCFSM).IMDIdentityRecord, FailedCredentialCheck", TraceListener.SecurityEventType.Invalid);
                }
            }
            if (status == CommProxyStatus.Success)
            {
                BLECommProxyTrace.TraceDebug("IMDIdentityRecord = [" + Utilities.ByteArrayToHexString(CredentialParser.imdRecord) + "]", TraceListener.SecurityEventType.Invalid);
                setIdentityFSMTimer.Stop();

                m_pDeviceEntry.setRelatioinshipState((byte)(0x03 & data[0]));

                // check if the IMD is already bonded.
                BleFrameParser.setEncryptionParams(data);
                // No or agent-stale relationship goes non-secure unless a signed relationship
                // record expects a bond (missing credential); app-stale fails as a stale bond; a
                // valid relationship before Phase2 bonds directly only for signed relationship
                // records, else NotSupported; from Phase2 it goes non-secure, where the bond is
                // created.
                switch (m_pDeviceEntry.RelationshipState)
                {
                    case DeviceEntryInternal.RelationshipStateType.NoRelationship:
                    case DeviceEntryInternal.RelationshipStateType.AgentStaleRelationship:
                        if (pConnectionSetup.IdentityRecordType == NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Relationship)
                        {
                            status = CommProxyStatus.NGQCyber_MissingBondCredential;
                        }
                        else
                        {
                            processEvent(NGQConnectionStateEvent.NGQNonSecureEvent);
                        }
                        break;

                    case DeviceEntryInternal.RelationshipStateType.AppStaleRelationship:
                        status = CommProxyStatus.NGQCyber_StaleBond;
                        break;

                    case DeviceEntryInternal.RelationshipStateType.ValidRelationship:
                        if (CredentialParser.phase < ProvisionPhase.Phase2)
                        {
                            if (pConnectionSetup.IdentityRecordType == NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Relationship)
                            {
                                //Signed Id - don't wait for version so that traces are complete
                                processEvent(NGQConnectionStateEvent.NGQBondedEvent);
                            }
                            else
                            {
                                status = CommProxyStatus.NotSupported;
                            }
                        }
                        else
                        {
                            processEvent(NGQConnectionStateEvent.NGQNonSecureEvent);
                        }
                        break;

                    default:
                        status = CommProxyStatus.IncompatibleVersion;
                        break;
                }
            }
            // Also reached when parsing or verification failed; the credential-record case
            // additionally logs the device id and public key before disconnectDevice.
            if (status != CommProxyStatus.Success)
            {
                BLECommProxyTrace.TraceInfo("(NGQCFSM).communicationRole_checkin_failed, " + status.ToString() + "," + pConnectionSetup.IdentityRecordType.ToString() + ", " + m_pDeviceEntry.RelationshipState.ToString(), TraceListener.SecurityEventType.Invalid);
                if (pConnectionSetup.IdentityRecordType == NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Credential)
                {
                    BLECommProxyTrace.TraceError(String.Format("IMDIdentifier({0}), IMDPublicKey({1})", m_pDeviceEntry.m_uuid, Utilities.ByteArrayToHexString(CredentialParser.publicKey)), TraceListener.SecurityEventType.NGQCyberStaleBond);
                }
                disconnectDevice(status);
            }
        }

        /// <summary>
        /// Accepts only a reply of ENCRYPTION_KEY_SIZE bytes, rotates bytes 0 to 15 as in
        /// trans_bonded_sessionkey_sessioninit, and raises session-connected only if the result
        /// equals m_randomVal, length included. Other replies are ignored silently.
        /// </summary>
        internal static void sessionconnect_checkin(byte[] data)
        {
            if (data.Length == Constants.ENCRYPTION_KEY_SIZE)
            {
                var swappedSessionKey = new byte[16];
                swappedSessionKey[0] = data[14];
                swappedSessionKey[1] = data[15];
                for (int i = 0; i < 14; i++)
                {
                    swappedSessionKey[i + 2] = data[i];
                }
                if (swappedSessionKey.SequenceEqual(m_pDeviceEntry.m_randomVal))
                {
                    processEvent(NGQConnectionStateEvent.NGQSessionConnectedEvent);
                }
            }
        }

        /// <summary>
        /// Ignored outside NGQSecured. Acceptable parameters set the flag and confirm; otherwise
        /// the configured parameters are requested again and any armed request timer keeps running.
        /// </summary>
        internal static void connparams_checkin()
        {
            if (m_ConnectionState != NGQConnectionState.NGQSecured)
            {
                return;
            }
            if (DeviceManagerInternal.isConnParamsAcceptable())
            {
                m_isConnParamsAccepted = true;
                processEvent(NGQConnectionStateEvent.NGQConnParamsConfirm);
            }
            else
            {
                DeviceManagerInternal.setConfiguredConnParams();
            }
        }
        private static void set_connection_params()
        {
            DeviceManagerInternal.setConfiguredConnParams();
        }

        /// <summary>
        /// Shared tail of the confirm and timeout transitions. Without bonding in progress it
        /// reports a secure connection. During bonding it adds the IMD-bonded flag, overwritten to
        /// BondConfirmed when the agent initiated. A confirmed bond raises the OS-bond confirm at
        /// once; otherwise onOSBonded or osBondCheckTimer, set in ms from the OSBondConfirmTimeout
        /// attribute, decides.
        /// </summary>
        private static void connection_params_secureconnected()
        {
            if (m_pDeviceEntry == null)
            {
                return;
            }
            if (!m_pDeviceEntry.bondingInProgress)
            {
                DeviceManagerInternal.Instance.onDeviceConnected(true);
            }
            else
            {
                m_pDeviceEntry.bondStatus |= DeviceEntryInternal.bondStatusEnum.IMDDeviceBonded;

                if (DeviceManagerInternal.bondInitiator == BondInitiator.Agent)
                {
                    m_pDeviceEntry.bondStatus = DeviceEntryInternal.bondStatusEnum.BondConfirmed;
                }

                if (m_pDeviceEntry.bondStatus == DeviceEntryInternal.bondStatusEnum.BondConfirmed)
                {
                    processEvent(NGQConnectionStateEvent.NGQMobileOSBondConfirm);
                }
                else
                {
                    int timeout = (int)getSessionAttribute(SessionAttribute.OSBondConfirmTimeout);
                    BLECommProxyTrace.TraceInfo("SessionAttribute OSBondConfirmTimeout [" + timeout.ToString() + "]", TraceListener.SecurityEventType.Invalid);
                    osBondCheckTimer.Interval = timeout;
                    osBondCheckTimer.Start();
                }
            }
        }
        /// <summary>
        /// Stops the request timer, which may still be pending when confirmation arrived through a
        /// check-in.
        /// </summary>
        private static void trans_secured_connparamsconfirm_csecured()
        {
            using var t = new TraceDebug("(NGQCFSM).trans_secured_connparamsconfirm_csecured");
            connParamsRequestTimer.Stop();
            connection_params_secureconnected();
        }
        /// <summary>
        /// Reached after the request timer has already fired, so no timer needs stopping.
        /// </summary>
        private static void trans_secured_connparamstimeout_secured()
        {
            using var t = new TraceDebug("(NGQCFSM).trans_secured_connparamstimeout_secured");
            connection_params_secureconnected();
        }

        /// <summary>
        /// Rebuilds the connection setup from a copy of the old one, keeping its role, timeouts and
        /// public identity record and adding the device's relationship key, then drops the
        /// temporary passkey and reports a secure connection.
        /// </summary>
        private static void pairing_completed()
        {
            var old = new NGQConnectionSetup((NGQConnectionSetup)m_pDeviceEntry.connectionSetup);
            m_pDeviceEntry.connectionSetup = new NGQConnectionSetup(old.ExternalAppRoleType,
                                                                    old.Timeout,
                                                                    old.ReconnectTimeout,
                                                                    old.PublicIdentityRecord,
                                                                    m_pDeviceEntry.m_relationshipKey);
            m_pDeviceEntry.passKey = null;  //clear the temporary passkey 
            DeviceManagerInternal.Instance.onDeviceConnected(true);
        }

        private static void trans_secured_osbonded_bcsecured()
        {
            using var t = new TraceDebug("(NGQCFSM).trans_secured_osbonded_bcsecured");
            osBondCheckTimer.Stop();
            pairing_completed();
        }

        private static void trans_secured_osbondedtimeout_bcsecured()
        {
            using (var t = new TraceDebug($"(NGQCFSM).trans_secured_osbondedtimeout_bcsecured, bondStatus: {m_pDeviceEntry.bondStatus}"))
            {
                // Comparison is exact equality, so a status holding IMDDeviceBonded together with
                // other bits counts as not bonded and reports BleSystemError through
                // onFailedToBond.
                if (m_pDeviceEntry.bondStatus == DeviceEntryInternal.bondStatusEnum.BondConfirmed ||
                    m_pDeviceEntry.bondStatus == DeviceEntryInternal.bondStatusEnum.IMDDeviceBonded)
                {
                    pairing_completed();
                }
                else
                {
                    m_pDeviceEntry.onFailedToBond(CommProxyStatus.BleSystemError);
                }
            }
        }

        /// <summary>
        /// The data argument is not read; only the event is raised.
        /// </summary>
        internal static void sessionkey_checkin(byte[] data)
        {
            processEvent(NGQConnectionStateEvent.NGQSessionKeyEvent);
        }

        /// <summary>
        /// Raises the confirm event only when bondStatus is exactly BondConfirmed; otherwise
        /// osBondCheckTimer decides the outcome when it expires.
        /// </summary>
        internal static void onOSBonded()
        {
            if (m_pDeviceEntry.bondStatus == DeviceEntryInternal.bondStatusEnum.BondConfirmed)
            {
                processEvent(NGQConnectionStateEvent.NGQMobileOSBondConfirm);
            }
        }
    }
}
