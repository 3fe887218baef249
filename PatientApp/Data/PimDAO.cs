using System.Threading.Tasks;
using Cytebex.Services.Platform.Data;
using PatientApp.Data.Objects;
using PatientApp.PIM.Data;

namespace PatientApp.Data
{
    /// <summary>
    /// Implementation of the <see cref="IPimDAO"/> interface that contains transient data participate in Patient Interaction Manager
    /// </summary>
    public class PimDAO : Properties<PimData>, IPimDAO, IPersistantDAO
    {
        /// <inheritdoc/>
        public override string Key => "PimData";

        /// <inheritdoc/>
        public IPimData PimData => NewObject;

        /// <inheritdoc/>
        public Task Clear()
        {
            // Resets every field to its default and persists. The maps become null rather than
            // empty, so readers must allow for null.
            PimData.AttemptCount = 0;
            PimData.AttemptDelayTimestamp = null;
            PimData.DeviceConnectionProblemNotificationScheduled = false;
            PimData.LastSuccessfulLog = default;
            PimData.MostRecentDeviceInteractionStatus = false;
            PimData.MostRecentSuccessfulDeviceInteractionTimestamp = 0L;
            PimData.ProfileUpdateMap = null;
            PimData.ScriptSequenceMap = null;
            return SaveAsync();
        }
    }
}
