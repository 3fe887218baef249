using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// A persistent register to save instances of <see cref="RemotePlatformConfigData"/>
    /// </summary>
    public class RemotePlatformConfigDAO : Properties<RemotePlatformConfigData>, IRemotePlatformConfigDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "RemotePlatformConfigDAO";

        /// <inheritdoc/>
        public IRemotePlatformConfigData RemotePlatformConfigData => NewObject;
    }
}
