/*
 * Runs the firmware update as a state machine. ProcessEvent asks TransitionOnEvent for the next
 * state, stores it, then runs ActionOnEvent, which calls into ICMBleAppController to send the next
 * message. The normal path is Idle, WaitDownLoadStartResp (start and buffer-address exchange),
 * WaitBlockHeaderResp, WaitBlockDataResp (one reply per packet), Activating, then Idle;
 * DownloadError_Event returns to Idle from any state, and Abort_Event enters Aborting. Actions
 * often post further events, so ProcessEvent re-enters itself, and all callers share the static
 * state and download timer.
 */
namespace DordaTec
{
    public class ICMBleAppControllerStateMachine
    {
        #region Static Members

        /* Class that control ICM Ble AppSwitching */
        private static object padlock = new object();
        private static ICMBleAppControllerStateMachine instance = null;
        /// <summary>
        /// Current state, static and shared by every caller; only ProcessEvent assigns it.
        /// </summary>
        private static ControllerStates m_ControllerState;
        private DeviceManagerInternal deviceManagerInternal = DeviceManagerInternal.Instance;
        /// <summary>
        /// ProcessEvent rejects events whose numeric value is 9 or more; TransitionOnEvent handles
        /// nine events.
        /// </summary>
        static int numEvents = 9;

        #endregion

        /* Creates or returns singleton instance of class */
        public static ICMBleAppControllerStateMachine Instance
        {
            get
            {
                // ensure singleton instance is thread safe
                // by placing the creation code in a lock zone
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new ICMBleAppControllerStateMachine();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// True in every state but Idle, Activating and Aborting included; it blocks a second
        /// update and decides whether a failed write matters.
        /// </summary>
        public bool IsUpdateInProgress()
        {
            return (m_ControllerState != ControllerStates.Idle_State);
        }

        /// <summary>
        /// Applies one event: computes the next state, rejects it if invalid, stores it, runs the
        /// action, re-arms or stops the timer, and reports completion or failure on a move into
        /// Idle. Actions call back into ICMBleAppController, which often posts further events, so
        /// the code after ActionOnEvent sees the state left by those nested calls.
        /// </summary>
        public void ProcessEvent(ControllerStateEvents eventId)
        {
            // Both locals hold the state before the event; the action and the Idle checks below
            // use it to tell which transition happened.
            ControllerStates prevState = m_ControllerState;
            ControllerStates previousState = prevState;
            ControllerStates nextState = TransitionOnEvent(eventId);


            // A rejected event changes no state and leaves the timer as it was, running or not.
            if ((int)eventId >= numEvents || nextState == ControllerStates.Invalid_Controller_State)
            {
                BLECommProxyTrace.TraceInfo("ICMBleAppControllerStateMachine.ProcessEvent INVALID STATE [" + eventId + "] currentState[" + prevState + "] previousState[" + previousState + "]", TraceListener.SecurityEventType.Invalid);
                return;
            }

            m_ControllerState = nextState;

            BLECommProxyTrace.TraceInfo("ICMBleAppControllerStateMachine.ProcessEvent[" + eventId + "] currentState[" + prevState + "] previousState[" + previousState + "]", TraceListener.SecurityEventType.Invalid);

            // Stopping before the action and re-arming after it restarts the timeout window from
            // zero on every accepted event.
            ICMBleAppController.aFWDownloadTimer.Enabled = false;
            ICMBleAppController.aFWDownloadTimer.Stop();
            ActionOnEvent(eventId, previousState);


            // Reads the state after the action, so if a nested event has already moved to Idle, as
            // on the abort path, the timer stays off.
            if (m_ControllerState != ControllerStates.Idle_State)
            {
                if (ICMBleAppController.activationStep == 0)
                {
                    if (m_ControllerState != ControllerStates.Idle_State)
                    {
                        // During the transfer the interval is five write timeouts plus 10000 ms; a
                        // writeDataTimeoutPeriod of 2000 gives 20000 ms.
                        ICMBleAppController.aFWDownloadTimer.Interval = (DeviceManagerInternal.writeDataTimeoutPeriod * 5) + 10000;
                        // Removing before adding keeps a single subscription, since delegates for
                        // the same instance and method compare equal.
                        ICMBleAppController.aFWDownloadTimer.Elapsed -= new System.Timers.ElapsedEventHandler(ICMBleAppController.Instance.onFWDownloadTimeout);
                        ICMBleAppController.aFWDownloadTimer.Elapsed += new System.Timers.ElapsedEventHandler(ICMBleAppController.Instance.onFWDownloadTimeout);
                        ICMBleAppController.aFWDownloadTimer.Enabled = true;
                        ICMBleAppController.aFWDownloadTimer.Start();
                    }
                }
                else
                {
                    if (m_ControllerState != ControllerStates.Idle_State)
                    {
                        // Activation steps get only the multiple, without the extra 10000 ms: 2000
                        // gives 10000 ms.
                        ICMBleAppController.aFWDownloadTimer.Interval = (DeviceManagerInternal.writeDataTimeoutPeriod * 5);
                        ICMBleAppController.aFWDownloadTimer.Elapsed -= new System.Timers.ElapsedEventHandler(ICMBleAppController.Instance.onFWDownloadTimeout);
                        ICMBleAppController.aFWDownloadTimer.Elapsed += new System.Timers.ElapsedEventHandler(ICMBleAppController.Instance.onFWDownloadTimeout);
                        ICMBleAppController.aFWDownloadTimer.Enabled = true;
                        ICMBleAppController.aFWDownloadTimer.Start();
                    }
                }
            }

            // In Aborting, DownloadComplete keeps the state unchanged, so nextState equals
            // previousState. The aborted update then ends and the machine returns to Idle.
            if ((eventId == ControllerStateEvents.DownloadComplete_Event) && (nextState == ControllerStates.Aborting_State))
            {
                m_ControllerState = ControllerStates.Idle_State;
                ICMBleAppController.aFWDownloadTimer.Enabled = false;
                ICMBleAppController.aFWDownloadTimer.Stop();
                // An ended abort is reported as UserAbort, distinct from the BleAppUpdateError
                // reported for DownloadError_Event below.
                DeviceManagerInternal.Instance.onFailedToUpdateFwApp(CommProxyStatus.UserAbort);
            }

            // Only a real change into Idle reports a result; Idle staying Idle reports nothing,
            // and a BufferAddr_Event from Activating stops the timer without any report.
            if ((nextState != previousState) && (nextState == ControllerStates.Idle_State))
            {
                ICMBleAppController.aFWDownloadTimer.Enabled = false;
                ICMBleAppController.aFWDownloadTimer.Stop();

                if (eventId == ControllerStateEvents.DownloadError_Event)
                {
                    DeviceManagerInternal.Instance.onFailedToUpdateFwApp(CommProxyStatus.BleAppUpdateError);
                }
                else if (eventId == ControllerStateEvents.Complete_Event)
                {
                    // With activationStep back at 0, a later disconnect no longer takes the step-4
                    // branch in ICMBleAppController.OnDisconnected.
                    ICMBleAppController.activationStep = 0;
                    DeviceManagerInternal.Instance.onFwAppUpdateComplete();
                }
            }
        }

        /// <summary>
        /// Looks up the next state for an event in the current state and changes nothing.
        /// Invalid_Controller_State marks a refused event. An event with no matching branch keeps
        /// the current state and is accepted; this is how command responses keep the machine in
        /// Activating_State while each one triggers the next activation step.
        /// </summary>
        ControllerStates TransitionOnEvent(ControllerStateEvents e)
        {
            ControllerStates nextState = m_ControllerState;

            switch (e)
            {
                case ControllerStateEvents.DownLoadStart_Event:
                    {
                        // A second start while an update runs is refused.
                        if (m_ControllerState != ControllerStates.Idle_State)
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                        else
                        {
                            nextState = ControllerStates.WaitDownLoadStartResp_State;
                        }
                    }
                    break;

                case ControllerStateEvents.BlockHeaderSend_Event:
                    {
                        // SendBlockHeader posts this after the start response has already moved
                        // the machine to WaitBlockHeaderResp_State, so it arrives in that state
                        // and keeps it.
                        if ((m_ControllerState == ControllerStates.WaitBlockHeaderResp_State) ||
                            (m_ControllerState == ControllerStates.WaitBlockDataResp_State))
                        {
                            nextState = ControllerStates.WaitBlockHeaderResp_State;
                        }
                        else if (m_ControllerState == ControllerStates.Aborting_State)
                        {
                            // In Aborting_State, outgoing events are accepted and keep the state,
                            // so sends already under way are not refused.
                            nextState = ControllerStates.Aborting_State;
                        }
                        else
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                    }
                    break;

                case ControllerStateEvents.BlockDataSend_Event:
                    {
                        // SendBlockData posts this, and it runs only after a command response has
                        // moved the machine to WaitBlockDataResp_State.
                        if (m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                        {
                            nextState = ControllerStates.WaitBlockDataResp_State;
                        }
                        else if (m_ControllerState == ControllerStates.Aborting_State)
                        {
                            nextState = ControllerStates.Aborting_State;
                        }
                        else
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                    }
                    break;

                case ControllerStateEvents.ReceiveCommandResp_Event:
                    {
                        // The first command response after the start exchange leads to the block
                        // header; later responses in the header or data state lead to data
                        // packets.
                        if (m_ControllerState == ControllerStates.WaitDownLoadStartResp_State)
                        {
                            nextState = ControllerStates.WaitBlockHeaderResp_State;
                        }
                        else if ((m_ControllerState == ControllerStates.WaitBlockDataResp_State) ||
                            (m_ControllerState == ControllerStates.WaitBlockHeaderResp_State))
                        {
                            nextState = ControllerStates.WaitBlockDataResp_State;
                        }
                    }
                    break;

                case ControllerStateEvents.DownloadComplete_Event:
                    {
                        if (m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                        {
                            // SendBlockData posts this when no block bytes remain, and the action
                            // for it sends the first activation message.
                            nextState = ControllerStates.Activating_State;
                        }
                        else if (m_ControllerState == ControllerStates.Aborting_State)
                        {
                            nextState = ControllerStates.Aborting_State;
                        }
                        else
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                    }
                    break;

                case ControllerStateEvents.Abort_Event:
                    {
                        // Any running state, Activating included, moves to Aborting_State; in Idle
                        // the abort is accepted and changes nothing.
                        if (m_ControllerState != ControllerStates.Idle_State)
                        {
                            nextState = ControllerStates.Aborting_State;
                        }
                    }
                    break;

                case ControllerStateEvents.DownloadError_Event:
                    {
                        // Applies from every state, Idle included.
                        nextState = ControllerStates.Idle_State;
                    }
                    break;

                case ControllerStateEvents.Complete_Event:
                    {
                        // Only Activating_State ends normally; apart from Aborting_State,
                        // completion in any other state is refused.
                        if (m_ControllerState == ControllerStates.Activating_State)
                        {
                            nextState = ControllerStates.Idle_State;
                        }
                        else if (m_ControllerState == ControllerStates.Aborting_State)
                        {
                            nextState = ControllerStates.Aborting_State;
                        }
                        else
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                    }
                    break;

                case ControllerStateEvents.BufferAddr_Event:
                    {
                        if (m_ControllerState == ControllerStates.WaitDownLoadStartResp_State)
                        {
                            // The address reply keeps the machine in WaitDownLoadStartResp_State,
                            // so the start message and its reply are handled there too.
                            nextState = ControllerStates.WaitDownLoadStartResp_State;
                        }
                        else if (m_ControllerState == ControllerStates.Activating_State)
                        {
                            // In Activating_State this event ends the update in Idle, with no
                            // completion or failure report.
                            nextState = ControllerStates.Idle_State;
                        }
                        else if (m_ControllerState == ControllerStates.Aborting_State)
                        {
                            nextState = ControllerStates.Aborting_State;
                        }
                        else
                        {
                            nextState = ControllerStates.Invalid_Controller_State;
                        }
                    }
                    break;
            }
            return nextState;
        }

        /// <summary>
        /// Runs after m_ControllerState has been updated, so these checks use previousState,
        /// the state before the event. For example, a start response moves to WaitBlockHeaderResp
        /// and then sends the block header.
        /// </summary>
        void ActionOnEvent(ControllerStateEvents e, ControllerStates previousState)
        {
            // BlockHeaderSend, BlockDataSend, DownloadError and Complete events have no action
            // here; their effects are the state change and the reports in ProcessEvent.
            switch (e)
            {
                case ControllerStateEvents.DownLoadStart_Event:
                    {
                        // Always true once TransitionOnEvent has accepted the start, so the
                        // opening message is sent exactly for an accepted start.
                        if (previousState == ControllerStates.Idle_State)
                        {
                            trans_0_0_1();
                        }
                    }
                    break;

                case ControllerStateEvents.ReceiveCommandResp_Event:
                    {
                        // previousState tells which exchange the response answers: the start
                        // exchange leads to the header, header and data responses to the next data
                        // packet, and activation responses to the next activation step.
                        if (previousState == ControllerStates.WaitDownLoadStartResp_State)
                        {
                            trans_1_3_2();
                        }
                        else if (previousState == ControllerStates.WaitBlockHeaderResp_State)
                        {
                            trans_2_3_3();
                        }
                        else if (previousState == ControllerStates.WaitBlockDataResp_State)
                        {
                            trans_3_3_3();
                        }
                        else if (previousState == ControllerStates.Activating_State)
                        {
                            trans_4_3_4();
                        }
                    }
                    break;

                case ControllerStateEvents.DownloadComplete_Event:
                    {
                        if (previousState == ControllerStates.WaitBlockDataResp_State)
                        {
                            trans_3_4_4();
                        }
                    }
                    break;

                case ControllerStateEvents.Abort_Event:
                    {
                        // Only an abort of an update that is running and not yet aborting
                        // calls the abort routine.
                        if ((previousState != ControllerStates.Aborting_State) && (previousState != ControllerStates.Idle_State))
                        {
                            trans_abort();
                        }
                    }
                    break;

                case ControllerStateEvents.BufferAddr_Event:
                    {
                        // Uses the state after the event; WaitDownLoadStartResp_State is reached
                        // on this event only from itself, so it matches previousState.
                        if (m_ControllerState == ControllerStates.WaitDownLoadStartResp_State)
                        {
                            trans_1_8_1();
                        }
                    }
                    break;
            }
        }

        void trans_1_8_1()
        {
            // Answers the buffer-address reply with the download start message.
            ICMBleAppController.Instance.SendDownloadStart();

        }

        void trans_abort()
        {
            // Runs inside the Abort_Event's ProcessEvent; the abort message and the
            // DownloadError_Event it posts end the update before that call returns.
            ICMBleAppController.Instance.AbortFwAppUpdate();
        }

        void trans_3_4_4()
        {
            // Starts activation at step 1 once the last block byte has been sent.
            ICMBleAppController.Instance.ActivateFirmware();

        }

        void trans_4_3_4()
        {
            // Each command response in Activating_State sends the next activation step.
            ICMBleAppController.Instance.ActivateFirmware();

        }

        void trans_3_3_3()
        {

            ICMBleAppController.Instance.SendBlockData();

        }

        void trans_2_3_3()
        {
            // The first response after the header and each one after a data packet both send the
            // next packet from the current read offset.
            ICMBleAppController.Instance.SendBlockData();

        }

        void trans_1_3_2()
        {

            // Sends the one block header after the start exchange.
            ICMBleAppController.Instance.SendBlockHeader();

        }


        void trans_0_0_1()
        {
            // Opening message of an update, sent on the ServiceApp channel rather than
            // FirmwareDownload and without waiting; the device's reply is what moves the update
            // on.
            var cmdData = new byte[] { 0x03, 0x11, 0xEC };

            /* Send the Start APP Data to device */
            DeviceManagerInternal.bleCommProtocol
            (BleCommProtocol.ServiceApp, cmdData, cmdData.Length,
             Constants.DontWaitForResponse, Channel.Secure, Constants.CheckState,
             false, KeyType.NO_KEY);

        }
    }
}
