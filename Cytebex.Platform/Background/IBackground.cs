/*
 * Runs an action as a background-safe task, with an optional expiration handler.
 */
using System;

namespace Cytebex.Platform.Background
{
    public interface IBackground
    {
        void PerformBackgroundSafeTask(Action action, Action expirationHandler = null);
    }
}
