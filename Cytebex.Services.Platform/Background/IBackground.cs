/*
 * Contract for running an Action as a background-safe task.
 */
using System;

namespace Cytebex.Services.Platform.Background
{
    public interface IBackground
    {
        void PerformBackgroundSafeTask(Action action);
    }
}
