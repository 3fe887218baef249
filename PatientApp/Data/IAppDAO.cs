/*
 * Persistent DAO exposing the app's stored state as one IAppData object.
 */
using Cytebex.Services.Platform.Data;
using PatientApp.Data.Objects;

namespace PatientApp.Data
{
    public interface IAppDAO : IPersistantDAO
    {
        IAppData AppData { get; }
    }
}
