using System;
using System.Collections.Generic;

using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.Platform.Common.StateMachine;

/// <summary>   Base state machine. Inherit from this class to execute a state machine</summary>
public abstract class BaseStateMachine : IDisposable
{
    /// <summary>   This lock is used to guard and prevent data inconsistencies between threads.</summary>
    protected object TransitionLock { get; } = new object();

    /// <summary>   State to use if using InitialState</summary>
    protected State StateInitial { get; } = new State("Initial", null);

    /// <summary>   State to use if a transition should be applicable to any state.</summary>
    protected State StateAny { get; } = new State("Any", null);

    /// <summary>
    /// Keyed by event name. Each list keeps transitions in the order they were added, and that
    /// order decides which one wins.
    /// </summary>
    private Dictionary<string, List<Transition>> transitions = new Dictionary<string, List<Transition>>();

    /// <summary>
    /// A copy of TerminalStates taken once in Execute. OnEvent checks this copy, not the virtual
    /// property.
    /// </summary>
    private List<State> terminalStates;

    /// <summary>
    /// Volatile so reads outside TransitionLock see the most recent state.
    /// </summary>
    private volatile State _currentState;
    private volatile State _previousState;

    /// <summary>   Initial state of the state machine.</summary>
    protected abstract State InitialState { get; }

    /// <summary>   Adds the transitions.</summary>
    /// <example>
    /// <c>AddTransition(StateInitial, "Start", State1);</c>
    /// <c>AddTransition(State1, "NextClicked", State2);</c>
    /// <c>AddTransition(State1, "BackClicked", State3);</c>
    /// <c>AddTransition(State2, "NextClicked", State3);</c>
    /// <c>AddTransition(State2, "BackClicked", State1);</c>
    /// <c>AddTransition(State3, "NextClicked", State4);</c>
    /// <c>AddTransition(State3, "BackClicked", State2);</c>
    /// <c>AddTransition(State4, "FinishClicked", null);</c>
    /// </example>
    protected abstract void AddTransitions();

    /// <summary>   Occurs when the state has changed.</summary>
    public event EventHandler<StateChangedEventArgs> StateChanged;

    /// <summary>   An event that IS fired after the Terminal State is Reached</summary>
    public event EventHandler<EventArgs> ExecutionComplete;

    /// <summary>   Executes this object.</summary>
    /// <param name="data">	(Optional) Arbitrary data. Gets passed to initial state</param>
    public void Execute(object data = null)
    {
        // Execute returns as soon as the work is queued. AddTransitions and the initial state
        // handler run later on a background task.
        Log.Info(LogEnum.P0280, null, "Execute", GetType().Name, 62);
        TaskUtil.FireAndForget(() =>
        {
            try
            {
                Log.Info(LogEnum.P0081, null, "Execute", GetType().Name, 68);
                // TerminalStates builds a new list on every read, so it is read only once, before
                // any event can complete.
                terminalStates = TerminalStates;
                lock (TransitionLock)
                {
                    // Transitions are registered inside the lock so an early OnEvent cannot
                    // evaluate a half-built table.
                    AddTransitions();
                    CurrentState = InitialState;
                    // On the first run PreviousState is still null, so handlers must accept a null
                    // FromState here.
                    StateChanged.SafeInvoke(this, new StateChangedEventArgs(null, PreviousState, CurrentState));
                    // The initial state's handler is optional. Its Context reports StateInitial as
                    // the source state.
                    CurrentState.StateHandler?.Invoke(new Context(null, StateInitial, CurrentState, data));
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.P0027, e, "Execute", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\StateMachine\\BaseStateMachine.cs", 87);

                // Any failure during setup disposes the machine, and no further state change is
                // raised.
                Dispose();
            }
        });
    }

    /// <summary>   Gets or sets the state of the current.</summary>
    protected State CurrentState
    {
        get => _currentState;
        set => _currentState = value;
    }

    /// <summary>   Gets or sets the state of the previous.</summary>
    protected State PreviousState
    {
        get => _previousState;
        set => _previousState = value;
    }

    /// <summary>   Gets the terminal states of the state machine.</summary>
    protected virtual List<State> TerminalStates => new List<State>();

    /// <summary>   Handles the exception from within the event dispatch queue</summary>
    protected virtual void OnError(Exception exception)
    {
    }

    /// <summary>   Executes the completed action. By Default it calls dispose.</summary>
    protected virtual void ExecutionCompleted()
    {
        // Dispose runs before OnEvent raises ExecutionComplete, so subscribers see an
        // already-disposed machine.
        Dispose();
        Log.Info(LogEnum.P0056, null, "ExecutionCompleted", GetType().Name, 154);
    }

    /// <summary>   Adds a transition from StateAny to toState</summary>
    /// <param name="transitionEvent">  The transition event.</param>
    /// <param name="toState">          to state.</param>
    protected void AddTransition(string transitionEvent, State toState)
    {
        // A transition from StateAny matches whatever the current state is when the event arrives.
        AddTransition(new Transition(transitionEvent, StateAny, toState));
    }

    /// <summary>   Adds a transition between the specified parameters.</summary>
    /// <param name="fromState">        from state.</param>
    /// <param name="transitionEvent">  The transition event.</param>
    /// <param name="toState">          to state.</param>
    protected void AddTransition(State fromState, string transitionEvent, State toState)
    {
        AddTransition(new Transition(transitionEvent, fromState, toState));
    }

    /// <summary>   Adds a transition between the specified parameters.</summary>
    /// <param name="transition">   The transition.</param>
    protected void AddTransition(Transition transition)
    {
        DebugLog("Adding transition: " + transition.TransitionEvent);
        // Duplicate event and source pairs are kept. The one added first is the one taken.
        if (transitions.TryGetValue(transition.TransitionEvent, out var transitionList))
        {
            DebugLog($"Existing transitions: {transitionList.Count}");
            transitionList.Add(transition);
            transitions[transition.TransitionEvent] = transitionList;
        }
        else
        {
            DebugLog("No existing transitions");
            transitions[transition.TransitionEvent] = new List<Transition> { transition };
        }
    }

    /// <summary>   Called on event.</summary>
    /// <param name="transitionEvent">  The transition event.</param>
    /// <param name="data">             (Optional) Arbitrary data.</param>
    protected void OnEvent(string transitionEvent, object data = null)
    {
        // Each event is handled on its own background task. The lock serializes handling, but it
        // does not fix the order in which queued events run.
        TaskUtil.FireAndForget(() =>
        {
            try
            {
                lock (TransitionLock)
                {
                    DebugLog("Evaluating transition for " + transitionEvent);
                    List<Transition> transitionList = null;
                    try
                    {
                        // For an unknown event, the event and every known key are logged, and the
                        // state stays unchanged.
                        transitionList = transitions[transitionEvent];
                    }
                    catch (KeyNotFoundException e)
                    {
                        Log.Error(LogEnum.P0251, e, "OnEvent", GetType().Name, 230, transitionEvent);
                        foreach (var key in transitions.Keys)
                        {
                            Log.Error(LogEnum.P0252, null, "OnEvent", GetType().Name, 234, key);
                        }
                    }

                    var transitionFound = false;
                    if (transitionList != null)
                    {
                        DebugLog($"Current state: {CurrentState?.Name}, Available transitions: {transitionList.Count} ");

                        foreach (var transition in transitionList)
                        {
                            DebugLog($"Available transition: Event={transition.TransitionEvent} From={transition.FromState} To={transition.ToState}");

                            // The == comparison uses State.Equals, which compares Name and
                            // handler, not reference identity.
                            if (transition.FromState == StateAny || transition.FromState == CurrentState)
                            {
                                // Only the first matching transition fires. Later matches are at
                                // most logged.
                                if (!transitionFound)
                                {
                                    transitionFound = true;
                                    PreviousState = CurrentState;
                                    CurrentState = transition.ToState;
                                    Log.Debug(LogEnum.P0206, null, "OnEvent", GetType().Name, 257, PreviousState?.Name, CurrentState?.Name, transitionEvent);
                                    Log.Verify(LogEnum.P0057, null, "OnEvent", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\StateMachine\\BaseStateMachine.cs", 258, PreviousState?.Name, CurrentState?.Name, transitionEvent);
                                    StateChanged.SafeInvoke(this, new StateChangedEventArgs(transitionEvent, PreviousState, CurrentState));
                                    // The handler runs while the lock is held, so an OnEvent it
                                    // raises waits until this handler returns.
                                    transition.ToState?.StateHandler?.Invoke(new Context(transitionEvent, PreviousState, CurrentState, data));
                                    // Contains uses State.Equals, so an equal State instance
                                    // counts as terminal.
                                    if (terminalStates != null && terminalStates.Contains(transition.ToState))
                                    {
                                        // ExecutionCompleted runs before the public
                                        // ExecutionComplete event, which is raised with null args.
                                        ExecutionCompleted();
                                        ExecutionComplete.SafeInvoke(this, null);
                                    }
                                }
                                else if (transition.FromState == PreviousState)
                                {
                                    // A later match whose source is the state just left is logged
                                    // as a conflicting transition.
                                    Log.Error(LogEnum.P0058, null, "OnEvent", GetType().Name, 273);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(LogEnum.P0027, e, "OnEvent", "C:\\Users\\devuser\\Documents\\GitHub\\platformservices\\Cytebex.Services.Platform\\Common\\Shared\\StateMachine\\BaseStateMachine.cs", 282);

                // Any exception from a handler or subscriber disposes the machine.
                Dispose();
            }
        });
    }

    private void DebugLog(string message) { }

    public virtual void Dispose()
    {

    }
}
