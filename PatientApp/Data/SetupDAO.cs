using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Provides data access to a <see cref="SetupData"/>, which is loaded during device
    /// pairing and later used to plan a monitoring session.
    /// </summary>
    public class SetupDAO : InMemoryDAO<SetupData>, ISetupDAO, IInMemoryDAO
    {
        /// <inheritdoc/>
        public ISetupData SetupData
        {
            get => Data;
        }

        /// <inheritdoc/>
        public void Clear()
        {
            // Drops the data; the next read of SetupData starts a new, empty one.
            Data = null;
        }
    }
}
