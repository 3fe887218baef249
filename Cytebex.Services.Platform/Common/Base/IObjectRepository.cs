/*
 * Registers instances by type and retrieves one or all instances of a given type.
 */
using System.Collections.Generic;

namespace Cytebex.Services.Platform.Common.Base
{
    public interface IObjectRepository
    {
        void Register<T>(T instance) where T : class;
        T GetInstanceType<T>() where T : class;
        List<T> GetInstancesByType<T>() where T : class;
    }
}
