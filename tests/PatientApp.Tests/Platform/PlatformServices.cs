using System;
using System.IO;
using Cytebex.Services.Platform.Common.Base;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.Security.Data;
using PatientApp.Data;
using PatientApp.Data.Storage;

namespace Tests.Platform
{
    /// <summary>
    /// Registers the platform services that the app's Dependencies registers before its DAOs, and loads
    /// FileStorage, with the phone's storage and the app's home folder in a folder of the test run.
    /// </summary>
    internal static class PlatformServices
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "platform-tests-" + Guid.NewGuid().ToString("N"));

        internal static void Register()
        {
            Android.StandIn.Phone.Folder = Path.Combine(Folder, "phone");
            // The home's Documents folder is SpecialFolder.Personal, the FileSystem's local storage.
            Directory.CreateDirectory(Path.Combine(Folder, "home", "Documents"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Folder, "home"));

            var repository = new ObjectRepository();
            ServiceUtil.Init(repository);
            Repository.Init(repository);
            repository.Register<IFileSystem>(FileSystem.SharedInstance);
            repository.Register<ISecurity>(Security.SharedInstance);
            FileStorage.SharedInstance.Load(false);
            repository.Register<ISecurityDAO>(new SecurityDAO());
        }
    }
}
