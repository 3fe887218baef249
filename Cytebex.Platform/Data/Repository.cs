/*
 * Static facade over one injected object repository. Init must run first to set it, and Register
 * and the lookups then forward to it. Calling them before Init fails with a NullReferenceException
 * on the null field, and a later Init replaces the repository for every caller.
 */
using System.Collections.Generic;

namespace Cytebex.Platform.Data
{
    using Cytebex.Platform.Common.Base;

    public static class Repository
    {
        private static IObjectRepository objectRepository;

        public static void Init(IObjectRepository objectRepository)
        {
            Repository.objectRepository = objectRepository;
        }

        public static void Register<T>(T instance) where T : class
        {
            objectRepository.Register(instance);
        }

        public static T Get<T>() where T : class
        {
            return objectRepository.GetInstanceType<T>();
        }

        public static List<T> GetInstances<T>()
            where T : class
        {
            return objectRepository.GetInstancesByType<T>();
        }
    }
}
