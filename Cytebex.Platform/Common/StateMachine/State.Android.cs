/*
 * Declares Handler, a delegate that takes a Context and returns nothing.
 */
using Cytebex.Platform.Logging;
namespace Cytebex.Platform.Common.StateMachine
{
    public delegate void Handler(Context context);
}
