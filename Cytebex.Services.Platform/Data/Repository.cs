/*
 * Gives the whole process one static access point that forwards registration and lookup of objects
 * by type to a single IObjectRepository supplied through Init. Init must run before Register, Get
 * or GetInstances, because those calls dereference the stored field, and calling Init again
 * replaces the repository for all later calls.
 */
using System;
using System.Collections.Generic;
using Cytebex.Services.Platform.Common.Base;

namespace Cytebex.Services.Platform.Data
{
    public static class Repository
    {
        //Object Repository
        private static IObjectRepository objectRepository;

        public static void Init(IObjectRepository objectRepository)
        {
            Repository.objectRepository = objectRepository;
        }


        public static void Register<T>(T instance) where T : class
        {
            objectRepository.Register<T>(instance);
        }

        public static T Get<T>() where T : class
        {
            return objectRepository.GetInstanceType<T>();
        }

        public static List<T> GetInstances<T>() where T : class
        {
            return objectRepository.GetInstancesByType<T>();
        }
    }
}
