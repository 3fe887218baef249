using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Security.Data;

namespace PatientApp.Data
{
    /// <summary>
    ///  Provides access to the instance of the class that contains security data.
    /// </summary>
    public class SecurityDAO : Properties<SecurityData>, ISecurityDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public ISecurityData SecurityData
        {
            // Reads and changes of security data go through this stored object, kept under the key
            // SecurityData.
            get => NewObject;
        }

        /// <inheritdoc/>
        public override string Key => "SecurityData";
    }
}
