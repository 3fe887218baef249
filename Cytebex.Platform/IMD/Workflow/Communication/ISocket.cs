/*
 * A blocking, timeout-based socket for device commands. It raises events when it is reconnecting,
 * reconnected or disconnected, and exposes the matching state flags.
 */
using System;

namespace Cytebex.Platform.IMD.Workflow.Communication
{
    public interface ISocket
    {
        event EventHandler ReconnectingEvent;
        event EventHandler ReconnectedEvent;
        event EventHandler DisconnectedEvent;

        string Name { get; }

        /// <summary>
        /// Waits up to the given timeout and reports the outcome as a ReadResult.
        /// </summary>
        ReadResult Read(int timeout);
        void Write(byte[] data, bool forced);
        /// <summary>
        /// Writes the supplied abort command and returns the resulting read, as Read does.
        /// </summary>
        ReadResult AbortLastCommand(byte[] abortCommand);
        bool IsReconnecting { get; }
        bool IsDisconnected { get; }
    }
}
