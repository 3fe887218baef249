using System;

namespace Cytebex.Services.Platform.Background
{
    /// <summary>
    /// Represents an ordered queue to schedule tasks on a background thread.
    /// More than one queue can be instantiated if non-blocking multi-threading is desired.
    /// Tasks are executed in order scheduled on a singularly owned background thread.
    /// This is useful for non-blocking tasks that require an ordered execution.
    /// </summary>
    public interface ISerializedTaskQueue : IDisposable
    {
        /// <summary>
        /// Execute a task on a background thread in the order scheduled.
        /// </summary>
        void Run (Action task);
    }
}
