namespace Cytebex.Services.Platform.Common.StateMachine;

/// <summary>   Transition, which contains a from and two state to jump to.</summary>
public class Transition
{
    /// <summary>
    /// Used as the lookup key in BaseStateMachine. Events are matched by exact string.
    /// </summary>
    public string TransitionEvent { get; }
    /// <summary>
    /// StateAny here makes the transition apply from every current state.
    /// </summary>
    public State FromState { get; }
    public State ToState { get; }

    /// <summary>   Initializes a new instance of the <see cref="Transition"/> class.</summary>
    /// <param name="transitionEvent">  The transition event.</param>
    /// <param name="fromState">        from state.</param>
    /// <param name="toState">          to state.</param>
    public Transition(string transitionEvent, State fromState, State toState)
    {
        TransitionEvent = transitionEvent;
        FromState = fromState;
        ToState = toState;
    }

    /// <summary>   Returns a <see cref="string" /> that represents this instance.</summary>
    /// <returns>   A <see cref="string" /> that represents this instance.</returns>
    public override string ToString() =>
        $"Transition(TransitionEvent={TransitionEvent}, FromState={FromState}, ToState={ToState})";
}
