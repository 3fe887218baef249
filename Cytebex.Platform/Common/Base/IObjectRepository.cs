/*
 * Registers instances by type, then returns one instance of a type or a list of instances of it.
 */
using System.Collections.Generic;

namespace Cytebex.Platform.Common.Base
{   
    public interface IObjectRepository
    {
        void Register<T>(T instance) where T : class;
        T GetInstanceType<T>() where T : class;
        List<T> GetInstancesByType<T>() where T : class;
    }
}
