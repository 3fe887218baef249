/*
 * A named state with an optional handler, compared by value, so two instances with the same name
 * and the same handler delegate are equal. The == and != operators route to Equals, which means
 * BaseStateMachine's transition matching and terminal-state lookups compare by value, not by
 * reference.
 */
using System;

namespace Cytebex.Services.Platform.Common.StateMachine;

public class State
{
    public State(string name, Handler handler)
    {
        Name = name;
        StateHandler = handler;
    }

    public string Name { get; }
    public Handler StateHandler { get; }

    public override string ToString()
    {
        return $"State(Name={Name}, StateHandler={StateHandler})";
    }

    public override bool Equals(object obj)
    {
        if (obj is State state)
        {
            return Name.Equals(state.Name, StringComparison.InvariantCulture)
                   && StateHandler == state.StateHandler;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Hashes the same two parts that Equals compares, using the invariant-culture comparer to
        // match the name comparison.
        return HashCode.Combine(Name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Name), StateHandler);
    }

    public static bool operator ==(State state1, State state2) => state1.Equals(state2);
    public static bool operator !=(State state1, State state2) => !state1.Equals(state2);
}
