/*
 * Keeps at most one instance per registration key, which is the type argument given to Register,
 * not the object's runtime type. A second Register for the same T is ignored, so the first
 * registration wins. For example, after Register<IFoo>(foo), GetInstanceType<Foo>() returns null,
 * while GetInstancesByType<Foo>() returns a list containing foo.
 */
using System;
using System.Collections.Generic;

namespace Cytebex.Services.Platform.Common.Base
{

    public class ObjectRepository : IObjectRepository
    {
        private readonly Dictionary<Type, object> objectRepository = new Dictionary<Type, object>();

        public T GetInstanceType<T>() where T : class
        {
            try
            {
                // Each value was stored under its own typeof(T), so this cast matches the stored
                // type.
                return (T)objectRepository[typeof(T)];
            }
            catch (KeyNotFoundException)
            {
                // A missing key yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Get a list of instances for a type. These are instances derived from the type
        /// </summary>
        public List<T> GetInstancesByType<T>() where T : class
        {
            Type[] typeParams = new Type[] { typeof(T) };
            Type generic = typeof(List<>);
            Type newType = generic.MakeGenericType(typeParams);
            List<T> ret = Activator.CreateInstance(newType) as List<T>;

            foreach (object o in objectRepository.Values)
            {
                // A null registered instance fails this test and is left out.
                if (o is T)
                {
                    ret.Add((T)o);
                }
            }
            return ret;
        }

        public void Register<T>(T instance) where T : class
        {
            Type type = typeof(T);
            if (!objectRepository.ContainsKey(type))
            {
                objectRepository[typeof(T)] = instance;
            }
        }
    }
}
