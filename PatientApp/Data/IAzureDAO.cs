/*
 * Persistent DAO exposing stored Azure connection settings through one IAzureData object.
 */
using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    public interface IAzureDAO : IPersistantDAO
    {
        IAzureData AzureData { get; }
    }
}
