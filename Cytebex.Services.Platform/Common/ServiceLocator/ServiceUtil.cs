/*
 * A static service locator that forwards registration and lookup to one IObjectRepository. Init
 * must run before Register or Get, since both dereference the stored repository, and a later Init
 * replaces it.
 */
using Cytebex.Services.Platform.Common.Base;

namespace Cytebex.Services.Platform.Common.ServiceLocator;

public static class ServiceUtil
{
    private static IObjectRepository objectRepository;

    public static void Init(IObjectRepository objectRepository)
    {
        ServiceUtil.objectRepository = objectRepository;
    }

    public static void Register<T>(T instance) where T : class
    {
        objectRepository.Register(instance);
    }

    public static T Get<T>() where T : class
    {
        return objectRepository.GetInstanceType<T>();
    }
}
