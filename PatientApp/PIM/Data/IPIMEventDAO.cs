/*
 * Declares persistent storage for scheduled PIM events keyed by an integer id, each holding a
 * scheduled time, a time offset and a repeat flag.
 */
using Cytebex.Services.Platform.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PatientApp.PIM.Data
{
    public interface IPIMEventDAO : IPersistantDAO
    {
        IPIMEventData Create(int id, long scheduled, TimeSpan offset, bool repeating = false);
        IPIMEventData Add(int id, long scheduled, TimeSpan offset, bool repeating = false);
        IPIMEventData Add(IPIMEventData pimEventData);
        IEnumerable<IPIMEventData> GetAll();
        IPIMEventData Get(int id);
        IPIMEventData Remove(int id);
        /// <summary>
        /// DeleteAll is the only asynchronous member, so await it before expecting the store to be
        /// empty.
        /// </summary>
        Task DeleteAll();
    }
}
