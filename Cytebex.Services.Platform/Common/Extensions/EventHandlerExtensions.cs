using System;

namespace Cytebex.Services.Platform.Common.Extensions;

public static class EventHandlerExtensions
{
    /// <summary>	Handler, called when the safe.</summary>
    /// <param name="handler">	The handler.</param>
    /// <param name="sender"> 	Source of the event.</param>
    public static void SafeInvoke(this EventHandler handler, object sender)
    {
        // A null handler means no subscribers, so nothing is raised. The handler is captured as a
        // parameter, so an unsubscribe during the call cannot make it null.
        if (handler != null) handler(sender, EventArgs.Empty);
    }

    /// <summary>	A safe invoke.</summary>
    /// <typeparam name="T">	Generic type parameter.</typeparam>
    /// <param name="handler">	The handler.</param>
    /// <param name="sender"> 	Source of the event.</param>
    /// <param name="args">   	Event information to send to registered event handlers.</param>
    public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
    {
        if (handler != null) handler(sender, args);
    }
}
