/*
 * Delegate type for state-machine callbacks, each receiving a Context.
 */
namespace Cytebex.Services.Platform.Common.StateMachine
{
    public delegate void Handler (Context context);
}
