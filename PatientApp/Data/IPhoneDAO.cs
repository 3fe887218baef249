/*
 * Persists the current and previous phone descriptions so that changes between them can be
 * detected.
 */
using Cytebex.Services.Platform.Data;

namespace PatientApp.Data
{
    public interface IPhoneDAO : IPersistantDAO
    {
        IPhoneData PreviousPhoneData { get; }

        IPhoneData CurrentPhoneData { get; }

        /// <summary>
        /// Both optional parameters default to null.
        /// </summary>
        bool PhoneDataChanged(IPhoneData phoneDataToCompare = null);

        void UpdatePhoneData(IPhoneData phoneDataToUpdate = null);
    }
}
