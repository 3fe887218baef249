/*
 * The payload of BaseStateMachine.StateChanged. On the first announcement from Execute,
 * TransitionEvent is null and FromState is the machine's previous state at that moment.
 */
using System;

namespace Cytebex.Services.Platform.Common.StateMachine;

public class StateChangedEventArgs : EventArgs
{
    public StateChangedEventArgs(string transitionEvent, State fromState, State toState)
    {
        TransitionEvent = transitionEvent;
        FromState = fromState;
        ToState = toState;
    }

    public string TransitionEvent { get; }
    public State FromState { get; }
    public State ToState { get; }
}
