using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the <see cref="RemoteConfigDAO"/> object that contains all persistent remote configuration
    /// </summary>
    public class RemoteConfigDAO : Properties<RemoteConfigData>, IRemoteConfigDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "RemoteConfigData";

        /// <inheritdoc/>
        public IRemoteConfigData RemoteConfigData => NewObject;
    }
}
