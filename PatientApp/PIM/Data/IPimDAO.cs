/*
 * Exposes one persisted PIM state record plus an asynchronous clear operation.
 */
using System.Threading.Tasks;
using Cytebex.Services.Platform.Data;

namespace PatientApp.PIM.Data
{
    public interface IPimDAO : IPersistantDAO
    {
        IPimData PimData { get; }
        Task Clear();
    }
}
