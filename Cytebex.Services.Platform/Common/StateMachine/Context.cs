/*
 * An immutable record handed to a state's handler when BaseStateMachine enters that state: the
 * triggering event, the states left and entered, and the caller's data. On the first entry from
 * Execute, the event is null and the from state is StateInitial.
 */
namespace Cytebex.Services.Platform.Common.StateMachine;

public class Context
{
    public string TransitionEvent { get; }
    public State FromState { get; }
    public State ToState { get; }
    public object Data { get; }

    public Context(string transitionEvent, State fromState, State toState, object data)
    {
        TransitionEvent = transitionEvent;
        FromState = fromState;
        ToState = toState;
        Data = data;
    }

    public override string ToString()
    {
        // Data is appended only when it is non-null.
        return "Context(TransitionEvent=" + TransitionEvent + ", FromState=" + FromState.Name +
               ", ToState=" + ToState.Name + (Data != null ? ", Data=" + Data : "") + ")";
    }
}
