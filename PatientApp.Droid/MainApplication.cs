using Android.App;
using Cytebex.Config;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Logging;
using PatientApp.Data.Storage;
using PatientApp.Logging;

namespace PatientApp.Droid
{
    /// <summary>
    /// The app's process: it sets the app going before any activity, service or receiver runs,
    /// because MainActivity's fields already read the registered services.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public override void OnCreate()
        {
            base.OnCreate();
            // CloudUtil, which RegisterAll creates, reads the configuration as it is built, and the
            // DAOs it creates read their data from FileStorage.
            ConfigurationManager.SharedInstance.Load();
            FileStorage.SharedInstance.Load(false);
            Dependencies.SharedInstance.RegisterAll();
            ServiceUtil.Get<ILogging>().AddListener(new AzureLogListener());
            PatientApplication.SharedInstance.OnInitialized();
        }
    }
}
