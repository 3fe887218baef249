/*
 * Stores at most one object per type key, keyed by the generic argument given at registration, and
 * finds them either by exact key or by scanning every entry.
 */
using System;
using System.Collections.Generic;

namespace Cytebex.Platform.Common.Base
{
    public class ObjectRepository : IObjectRepository
    {
        private readonly Dictionary<Type, object> objectRepository = new Dictionary<Type, object>();

        public T GetInstanceType<T>() where T : class
        {
            try
            {
                // Lookup is by exact key: after Register<IFoo>(foo), GetInstanceType<Foo>() finds
                // nothing and returns null.
                return (T)objectRepository[typeof(T)];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public List<T> GetInstancesByType<T>() where T : class
        {
            Type[] typeArg = { typeof(T) };
            // Reflection here yields an empty List<T>, the same as new List<T>().
            List<T> list = Activator.CreateInstance(typeof(List<>).MakeGenericType(typeArg)) as List<T>;
            foreach (var item in objectRepository.Values)
            {
                // Any stored object assignable to T matches, so one object can appear in several
                // queries.
                if (item is T)
                {
                    list.Add((T)item);
                }
            }
            return list;
        }

        public void Register<T>(T instance) where T : class
        {
            Type keyType = typeof(T);
            // The first registration for a type wins; later ones are ignored.
            if (!objectRepository.ContainsKey(keyType))
            {
                objectRepository[typeof(T)] = instance;
            }
        }
    }
}
