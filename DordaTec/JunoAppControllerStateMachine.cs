/*
 * Holds the static state of a firmware update, maps each event to a new state, then runs the
 * JunoAppController action tied to the old state and the event. ProcessEvent rejects out-of-range
 * events and invalid transitions, stops the shared timer, runs the action, restarts the timer with
 * a longer period during download than during activation, and reports completion or failure to
 * DeviceManagerInternal when the state returns to Idle. Actions send the next packet and may call
 * ProcessEvent again before the outer call returns, so the checks after the action read whatever
 * state the nested call left.
 */
using System.Timers;

namespace DordaTec
{
    internal class JunoAppControllerStateMachine
    {
        private DeviceManagerInternal deviceManagerInternal = DeviceManagerInternal.Instance;
        static JunoAppControllerStateMachine? instance = null;
        static object padlock = new object();

        /// <summary>
        /// Lazily creates the single state machine under a lock; the controller holds this instance
        /// in its stateMachine field.
        /// </summary>
        public static JunoAppControllerStateMachine Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance is null)
                    {
                        instance = new JunoAppControllerStateMachine();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Events whose value is this number or higher are rejected as invalid.
        /// </summary>
        static int numEvents = 9;

        /// <summary>
        /// Static, so every instance shares one state; it starts at the enum's default value.
        /// </summary>
        static ControllerStates m_ControllerState;

        public bool IsUpdateInProgress()
        {
            return m_ControllerState != ControllerStates.Idle_State;
        }

        /// <summary>
        /// Accepted events update the state before the action runs, so actions and nested calls see
        /// the new state.
        /// </summary>
        public void ProcessEvent(ControllerStateEvents eventId)
        {
            ControllerStates origState = m_ControllerState;
            ControllerStates prevState = origState;
            ControllerStates newState = TransitionOnEvent(eventId);

            // An invalid transition is only traced; the state and timer are left as they were and
            // no action runs.
            if (eventId >= (ControllerStateEvents)numEvents
                || newState == ControllerStates.Invalid_Controller_State)
            {
                BLECommProxyTrace.TraceInfo("JunoAppControllerStateMachine.ProcessEvent INVALID STATE ["
                    + eventId.ToString() + "] currentState[" + origState.ToString() + "] previousState["
                    + prevState.ToString() + "]",
                    TraceListener.SecurityEventType.Invalid);
                return;
            }

            m_ControllerState = newState;

            BLECommProxyTrace.TraceInfo("JunoAppControllerStateMachine.ProcessEvent["
                + eventId.ToString() + "] currentState[" + origState.ToString() + "] previousState["
                + prevState.ToString() + "]",
                TraceListener.SecurityEventType.Invalid);

            // Stopping here means each accepted event restarts the timeout period from zero.
            JunoAppController.aFWDownloadTimer.Enabled = false;
            JunoAppController.aFWDownloadTimer.Stop();

            // A nested DownloadError inside the action sets the state to Idle, so the timer checks
            // below then leave the timer stopped.
            ActionOnEvent(eventId, origState);

            if (m_ControllerState != ControllerStates.Idle_State)
            {
                if (JunoAppController.activationStep == 0)
                {
                    // added extra 10s
                    if (m_ControllerState != ControllerStates.Idle_State)
                    {
                        // During download the period is five write timeouts plus 10000 ms; with a
                        // write timeout of 6000 ms that is 40000 ms, against 30000 ms while
                        // activating.
                        JunoAppController.aFWDownloadTimer.Interval = (DeviceManagerInternal.writeDataTimeoutPeriod * 5) + 10000;
                        // Removing the handler before adding it keeps a single subscription
                        // however many events are processed.
                        JunoAppController.aFWDownloadTimer.Elapsed -= JunoAppController.Instance.onFWDownloadTimeout;
                        JunoAppController.aFWDownloadTimer.Elapsed += JunoAppController.Instance.onFWDownloadTimeout;
                        JunoAppController.aFWDownloadTimer.Enabled = true;
                        JunoAppController.aFWDownloadTimer.Start();
                    }
                }
                else
                {
                    if (m_ControllerState != ControllerStates.Idle_State)
                    {
                        JunoAppController.aFWDownloadTimer.Interval = DeviceManagerInternal.writeDataTimeoutPeriod * 5;
                        JunoAppController.aFWDownloadTimer.Elapsed -= JunoAppController.Instance.onFWDownloadTimeout;
                        JunoAppController.aFWDownloadTimer.Elapsed += JunoAppController.Instance.onFWDownloadTimeout;
                        JunoAppController.aFWDownloadTimer.Enabled = true;
                        JunoAppController.aFWDownloadTimer.Start();
                    }
                }
            }

            // A user abort that moves an update into Aborting is reported as UserAbort, after the
            // failure that SendDownloadAbort's DownloadError has reported.
            if (newState != origState
                && eventId == ControllerStateEvents.Abort_Event
                && newState == ControllerStates.Aborting_State)
            {
                JunoAppController.aFWDownloadTimer.Enabled = false;
                JunoAppController.aFWDownloadTimer.Stop();
                DeviceManagerInternal.Instance.onFailedToUpdateFwApp(CommProxyStatus.UserAbort);
            }

            // Completion or failure is reported once, on the transition into Idle; staying in Idle
            // reports nothing.
            if (newState != origState
                && newState == ControllerStates.Idle_State)
            {
                JunoAppController.aFWDownloadTimer.Enabled = false;
                JunoAppController.aFWDownloadTimer.Stop();

                // Determine if the download is successful or not
                if (eventId == ControllerStateEvents.DownloadError_Event)
                {
                    DeviceManagerInternal.Instance.onFailedToUpdateFwApp(
                        CommProxyStatus.BleAppUpdateError);
                }
                else if (eventId == ControllerStateEvents.Complete_Event)
                {
                    // Clears the activation step so the next update starts in download mode with
                    // the longer timeout.
                    JunoAppController.activationStep = 0;
                    DeviceManagerInternal.Instance.onFwAppUpdateComplete();
                }
            }
        }

        /// <summary>
        /// Computes the next state without changing it. An event with no case, or a
        /// ReceiveCommandResp in Activating or Aborting, leaves the state as it is, and
        /// DownloadError returns to Idle from any state.
        /// </summary>
        private ControllerStates TransitionOnEvent(ControllerStateEvents e)
        {
            ControllerStates newState = m_ControllerState;
            switch (e)
            {
                case ControllerStateEvents.DownLoadStart_Event:
                    if (m_ControllerState == ControllerStates.Idle_State)
                    {
                        newState = ControllerStates.WaitDownLoadStartResp_State;
                    }
                    else
                    {
                        newState = ControllerStates.Invalid_Controller_State;
                    }
                    break;

                case ControllerStateEvents.BlockHeaderSend_Event:
                    // A header is sent after the start response, when the state has already become
                    // WaitBlockHeaderResp, or after a block's last data response in
                    // WaitBlockDataResp.
                    if (m_ControllerState == ControllerStates.WaitBlockHeaderResp_State
                        || m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                    {
                        // repeat for number of timings given
                        newState = ControllerStates.WaitBlockHeaderResp_State;
                    }
                    else if (m_ControllerState == ControllerStates.Aborting_State)
                    {
                        newState = ControllerStates.Aborting_State;
                    }
                    else
                    {
                        newState = ControllerStates.Invalid_Controller_State;
                    }
                    break;

                case ControllerStateEvents.BlockDataSend_Event:
                    if (m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                    {
                        // repeat for number of timings given
                        newState = ControllerStates.WaitBlockDataResp_State;
                    }
                    else if (m_ControllerState == ControllerStates.Aborting_State)
                    {
                        newState = ControllerStates.Aborting_State;
                    }
                    else
                    {
                        newState = ControllerStates.Invalid_Controller_State;
                    }
                    break;

                case ControllerStateEvents.ReceiveCommandResp_Event:
                    if (m_ControllerState == ControllerStates.Idle_State)
                    {
                        newState = ControllerStates.Idle_State;
                    }
                    else if (m_ControllerState == ControllerStates.WaitDownLoadStartResp_State)
                    {
                        // The start response moves to header wait; any response while waiting for
                        // a header or for data moves to data wait, because the next action sends
                        // data or, at a block end, a header.
                        newState = ControllerStates.WaitBlockHeaderResp_State;
                    }
                    else if (m_ControllerState == ControllerStates.WaitBlockHeaderResp_State
                        || m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                    {
                        newState = ControllerStates.WaitBlockDataResp_State;
                    }
                    break;

                case ControllerStateEvents.DownloadComplete_Event:
                    // Raised only when SendBlockHeader finds the end of the image, which happens
                    // after a data response.
                    if (m_ControllerState == ControllerStates.WaitBlockDataResp_State)
                    {
                        newState = ControllerStates.Activating_State;
                    }
                    else
                    {
                        newState = ControllerStates.Invalid_Controller_State;
                    }
                    break;

                case ControllerStateEvents.Abort_Event:
                    // Aborting while idle does nothing; otherwise the state becomes Aborting and
                    // ActionOnEvent sends the abort command.
                    if (m_ControllerState == ControllerStates.Idle_State)
                    {
                        newState = ControllerStates.Idle_State;
                    }
                    else
                    {
                        newState = ControllerStates.Aborting_State;
                    }
                    break;

                case ControllerStateEvents.DownloadError_Event:
                    newState = ControllerStates.Idle_State;
                    break;

                // Complete only finishes an activation; leaving Aborting needs a DownloadError.
                case ControllerStateEvents.Complete_Event:
                    if (m_ControllerState == ControllerStates.Activating_State)
                    {
                        newState = ControllerStates.Idle_State;
                    }
                    else if (m_ControllerState == ControllerStates.Aborting_State)
                    {
                        newState = ControllerStates.Aborting_State;
                    }
                    else
                    {
                        newState = ControllerStates.Invalid_Controller_State;
                    }
                    break;
            }
            return newState;
        }

        /// <summary>
        /// Runs after m_ControllerState has been updated, so each check tests previousState,
        /// the state before the event. Transition names read as old-state_event_new-state.
        /// </summary>
        void ActionOnEvent(ControllerStateEvents eventId, ControllerStates previousState)
        {
            switch (eventId)
            {
                case ControllerStateEvents.DownLoadStart_Event:
                    if (previousState == ControllerStates.Idle_State)
                        trans_0_0_1();
                    break;

                case ControllerStateEvents.ReceiveCommandResp_Event:
                    // A response to the download start sends the first header.
                    if (previousState == ControllerStates.WaitDownLoadStartResp_State)
                        trans_1_3_2();
                    else if (previousState == ControllerStates.WaitBlockHeaderResp_State)
                        trans_2_3_3();
                    else if (previousState == ControllerStates.WaitBlockDataResp_State)
                        trans_3_3_3();
                    else if (previousState == ControllerStates.Activating_State)
                        trans_4_3_4();
                    break;

                case ControllerStateEvents.DownloadComplete_Event:
                    if (previousState == ControllerStates.WaitBlockDataResp_State)
                        trans_3_4_4();
                    break;

                case ControllerStateEvents.Abort_Event:
                    // The abort command is sent only when an update was running; the state has
                    // already been set to Aborting when this runs.
                    if (previousState != ControllerStates.Aborting_State && previousState != ControllerStates.Idle_State)
                        trans_abort();
                    break;
            }
        }

        void trans_abort()
        {
            JunoAppController.Instance.AbortFwAppUpdate();
        }

        /// <summary>
        /// Entering Activating sends step 1, the download end command; each later response runs
        /// trans_4_3_4 for the next step.
        /// </summary>
        void trans_3_4_4()
        {
            JunoAppController.Instance.ActivateFirmware();
        }

        void trans_4_3_4()
        {
            JunoAppController.Instance.ActivateFirmware();
        }

        void trans_3_3_3()
        {
            JunoAppController.Instance.SendBlockData();
        }

        void trans_2_3_3()
        {
            JunoAppController.Instance.SendBlockData();
        }

        void trans_1_3_2()
        {
            JunoAppController.Instance.SendBlockHeader();
        }

        void trans_0_0_1()
        {
            // Progress is reset before the start packet so the first data packet's report compares
            // against zero.
            JunoAppController.prevProgress = 0;
            JunoAppController.Instance.SendDownloadStart();
        }
    }
}
