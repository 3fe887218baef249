using Cytebex.Services.Platform.Data;
using System.Collections.Generic;

namespace PatientApp.Features.History
{
    /// <summary>
    /// Interface for todays history data access object.
    /// </summary>
    public interface IHistoryDAO : IPersistantDAO
    {
        /// <summary>
        /// Adds a list of HistoryEntries to the [Today's] history database.
        /// </summary>
        /// <param name="historyEntries"></param>
        /// <returns></returns>
        IEnumerable<IHistoryEntry> AddAll(IEnumerable<HistoryEntry> historyEntries);

        /// <summary>
        /// Adds One HistoryEntry to the todays history database.
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="dtOffSet"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        IHistoryEntry Add(int profileId, System.DateTimeOffset dtOffSet, HistoryStatus status);

        /// <summary>
        /// Returns a List, while AddAll returns an IEnumerable. Entries are identified by the
        /// string id used by Get and Delete.
        /// </summary>
        List<IHistoryEntry> GetAll();

        IHistoryEntry Get(string id);

        /// <summary>
        /// Clears all history entries at once.
        /// </summary>
        void DeleteAll();

        void Delete(string id);
    }
}
