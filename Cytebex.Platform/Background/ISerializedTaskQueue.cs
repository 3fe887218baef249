/*
 * A disposable queue that accepts Action tasks through Run.
 */
using System;

namespace Cytebex.Platform.Background
{
    public interface ISerializedTaskQueue : IDisposable
    {
        void Run(Action task);
    }
}
