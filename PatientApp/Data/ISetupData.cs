using Cytebex.Services.Platform.Data;
using System;

namespace PatientApp.Data
{
    /// <summary>
    /// In-memory DAO, so setup data is not persisted and is lost when the process ends. Clear
    /// discards it earlier.
    /// </summary>
    public interface ISetupDAO : IInMemoryDAO
    {
        /// <summary>
        /// Custom setup data object.
        /// </summary>
        ISetupData SetupData { get; }

        void Clear();
    }

    /// <summary>
    /// Holds credentials and contact details gathered during setup. IAppData.UserRecordId is taken
    /// from the UserRecordId here, which is how it outlives this in-memory object.
    /// </summary>
    public interface ISetupData
    {
        /// <summary> User's date-of-birth </summary>
        DateTimeOffset DateOfBirth { get; set; }

        /// <summary> Merlin.Net User-Record Id </summary>
        int UserRecordId { get; set; }

        /// <summary> Merlin.Net Patient Identity ModelNumber, short version.  Suitable for UI display for TECHS. </summary>
        string AbbreviatedModelNumber { get; set; }

        /// <summary> e-mail address for Configuration Report delivery </summary>
        string DeliveryEmail { get; set; }

        /// <summary> mobile telephone number for Configuration Report delivery </summary>
        string DeliverySms { get; set; }

        /// <summary> delivery method selection </summary>
        string DeliverySelection { get; set; }

        /// <summary> ImdBondCredential from Merlin.Net used to resolver temporary Imd bond </summary>
        string ImdBondCredential { get; set; }

        /// <summary> SignedMessageString PatientAppIdentityRecord from Merlin.Net used as PatientAppBondCredential </summary>
        string PatientAppIdentityRecord { get; set; }

        /// <summary> Public key for CP of Merlin.Net Auth Service. Write only once. </summary>
        string MerlinDotNetAuthPublicKey { get; set; }

        /// <summary>
        /// Plain bool: it defaults to false until it is set.
        /// </summary>
        bool AcRequestsRemain { get; set; }
    }
}
