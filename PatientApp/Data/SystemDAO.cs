using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the persistent <see cref="ISystemData"/>.
    /// </summary>
    public class SystemDAO : Properties<SystemData>, ISystemDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "SystemData";

        /// <inheritdoc/>
        public ISystemData SystemData => NewObject;
    }
}
