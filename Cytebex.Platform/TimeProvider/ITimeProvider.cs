/*
 * Supplies the current local and UTC time behind an injectable interface.
 */
using System;

namespace Cytebex.Platform.TimeProvider
{
    public interface ITimeProvider
    {
        DateTimeOffset Now { get; }

        DateTimeOffset UtcNow { get; }
    }
}
