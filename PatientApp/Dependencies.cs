/*
 * Builds one process-wide registry of the app's dependencies and fills it in two timed phases.
 * RegisterAll logs, then registers the platform and app services, then the data access objects,
 * all into the same object repository. Services are registered as their existing SharedInstance
 * singletons, while each DAO is a new instance created during registration. Before each phase, the
 * repository is passed to an init call (ServiceUtil for services, Repository for DAOs). Each phase
 * logs its own elapsed time in milliseconds.
 */
using System;
using Cytebex.Services.IMD;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.MerlinDotNet;
using Cytebex.Services.Platform.Background;
using Cytebex.Services.Platform.Common.Base;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.File;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.LocalNotification;
using Cytebex.Services.Platform.Localize;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.Security;
using Cytebex.Services.Platform.Security.Data;
using Cytebex.Services.Platform.SystemMonitor;
using Cytebex.Services.Platform.Web;
using Cytebex.Services.Platform.Azure;
using Cytebex.Config;
using PatientApp.Cloud;
using PatientApp.Data;
using PatientApp.Features.History;
using PatientApp.PIM;
using PatientApp.PIM.Data;
using PatientApp.Cloud.SessionRecord;

namespace PatientApp
{
    /// <summary>
    /// Responsible for registering all of the app's services and DAO's
    /// </summary>
    public class Dependencies {

        #region Member Variables

        /// <summary>
        /// The first read runs the Lazy factory, and every later read returns that same published
        /// instance.
        /// </summary>
        public static Dependencies SharedInstance { get { return instance.Value; } }

        /// <summary>
        /// With PublicationOnly, threads that race on first access may each run the factory, but
        /// only one result is stored and handed to all callers. The extra instances, each with its
        /// own ObjectRepository, are discarded.
        /// </summary>
        private static readonly Lazy<Dependencies> instance = new Lazy<Dependencies>(
            () => new Dependencies(),
            System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// This single repository is shared by both registration phases and is the one given to
        /// ServiceUtil.Init and Repository.Init.
        /// </summary>
        private IObjectRepository objectRepository = new ObjectRepository();

        #endregion

        #region Constructor

        /// <summary>
        /// Private so the only way to get an instance is through SharedInstance.
        /// </summary>
        private Dependencies() { }

        #endregion

        #region Public Methods

        /// <summary>
        /// Register's all required services and DAO's with the LocatorService
        /// </summary>
        public void RegisterAll()
        {
            Log.Info(LogEnum.OUTPUT, null, nameof(RegisterAll), GetType().Name, 45);
            // Services are registered before DAOs because RegisterAll calls the two phases in this
            // order.
            RegisterServices();
            RegisterDataAccessObjects();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Register's all required services with the LocatorService
        /// </summary>
        void RegisterServices()
        {
            // Captured before any work so the logged duration covers the init call and every
            // registration below it.
            var startTime = DateTimeOffset.UtcNow;

            // The repository is handed to ServiceUtil before any service is registered into it.
            ServiceUtil.Init(objectRepository);
            // Each entry is keyed by its interface type, and the cast exposes the singleton under
            // that interface.
            objectRepository.Register<IConfiguration>((IConfiguration)Configuration.SharedInstance);
            objectRepository.Register<IEvent>((IEvent)Event.SharedInstance);
            objectRepository.Register<IFileSystem>((IFileSystem)Cytebex.Services.Platform.File.FileSystem.SharedInstance);
            objectRepository.Register<ILogging>((ILogging)Cytebex.Services.Platform.Logging.Logging.SharedInstance);
            objectRepository.Register<ILocalNotification>((ILocalNotification)LocalNotification.SharedInstance);
            objectRepository.Register<ISecurity>((ISecurity)Security.SharedInstance);
            objectRepository.Register<IWeb>((IWeb)Web.SharedInstance);
            objectRepository.Register<IBackground>((IBackground)Background.SharedInstance);
            objectRepository.Register<IAzure>((IAzure)Cytebex.Services.Platform.Azure.Azure.SharedInstance);
            objectRepository.Register<ILocalize>((ILocalize)Localize.SharedInstance);
            objectRepository.Register<IConfigurationManager>((IConfigurationManager)ConfigurationManager.SharedInstance);
            objectRepository.Register<ISystemMonitor>((ISystemMonitor)SystemMonitor.SharedInstance);
            objectRepository.Register<IPermissions>((IPermissions)Permissions.SharedInstance);
            objectRepository.Register<IDevice>((IDevice)Device.SharedInstance);
            objectRepository.Register<IMerlinDotNet>((IMerlinDotNet)MerlinDotNet.SharedInstance);
            objectRepository.Register<IPIM>((IPIM)PIM.PIM.SharedInstance);
            objectRepository.Register<ICloud>((ICloud)CloudUtil.SharedInstance);
            // The duration is end minus start in milliseconds. For example, a start at 12.000 s
            // and an end at 12.150 s logs 150.
            Log.Info(LogEnum.LOAD_SERVICES, null, nameof(RegisterServices), GetType().Name, 77, DateTimeOffset.UtcNow.Subtract(startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Register's all required DAO's with the LocatorService
        /// </summary>
        void RegisterDataAccessObjects()
        {
            var startTime = DateTimeOffset.UtcNow;

            // The DAO phase passes the same repository to Repository before registering anything.
            Repository.Init(objectRepository);
            // Unlike the services above, each DAO is a new object constructed at this point rather
            // than an existing shared singleton.
            objectRepository.Register<ISystemDAO>((ISystemDAO)new SystemDAO());
            objectRepository.Register<IDeviceDAO>((IDeviceDAO)new DeviceDAO());
            objectRepository.Register<ISetupDAO>((ISetupDAO)new SetupDAO());
            objectRepository.Register<IHistoryDAO>((IHistoryDAO)new HistoryDAO());
            objectRepository.Register<IAzureDAO>((IAzureDAO)new AzureDAO());
            objectRepository.Register<IPhoneDAO>((IPhoneDAO)new PhoneDAO());
            objectRepository.Register<ISecurityDAO>((ISecurityDAO)new SecurityDAO());
            objectRepository.Register<IPIMEventDAO>((IPIMEventDAO)new PIMEventDAO());
            objectRepository.Register<IProfileDAO>((IProfileDAO)new ProfileDAO());
            objectRepository.Register<IRemoteConfigDAO>((IRemoteConfigDAO)new RemoteConfigDAO());
            objectRepository.Register<IRemotePlatformConfigDAO>((IRemotePlatformConfigDAO)new RemotePlatformConfigDAO());
            objectRepository.Register<IAppDAO>((IAppDAO)new AppDAO());
            objectRepository.Register<IPimDAO>((IPimDAO)new PimDAO());
            objectRepository.Register<ISessionRecordDAO>((ISessionRecordDAO)new SessionRecordDAO());
            objectRepository.Register<IScriptDAO>((IScriptDAO)new ScriptDAO());
            // This time covers only the DAO phase, because startTime was taken at the start of
            // this method.
            Log.Info(LogEnum.LOAD_DAOS, null, nameof(RegisterDataAccessObjects), GetType().Name, 109, DateTimeOffset.UtcNow.Subtract(startTime).TotalMilliseconds);
        }

        #endregion
    }
}
