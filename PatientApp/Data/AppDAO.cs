using Cytebex.Services.Platform.Data;
using PatientApp.Data.Objects;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the persistent <see cref="IAppData"/>.
    /// </summary>
    public class AppDAO : Properties<AppData>, IAppDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "AppData";

        /// <inheritdoc/>
        public IAppData AppData => NewObject;
    }
}
