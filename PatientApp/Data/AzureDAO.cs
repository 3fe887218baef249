using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides access to the persistent <see cref="IAzureData"/>, the phone's Azure identity.
    /// </summary>
    public class AzureDAO : Properties<AzureData>, IAzureDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "AzureData";

        /// <inheritdoc/>
        public IAzureData AzureData => NewObject;
    }
}
