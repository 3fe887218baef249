/*
 * Base persistence contract: save synchronously or asynchronously, and prepare stored data for an
 * upgrade.
 */
using System.Threading.Tasks;
using Cytebex.Services.Platform.Configuration;
using Newtonsoft.Json;

namespace Cytebex.Services.Platform.Data
{
    public interface IPersistantDAO
    {
        void Save();

        Task SaveAsync();

        void PrepareForUpgrade();
    }
}
