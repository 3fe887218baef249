/*
 * Holds one advertised status byte next to five boolean flags, all fixed at construction, and
 * renders them as one bracketed text line for logging.
 */
using Cytebex.Platform.Common.Extensions;

namespace Cytebex.Platform.IMD.Communication
{
    public class AdvertisedDeviceData
    {
        /// <summary>
        /// Nothing derives the flags from this byte or checks them against it, so keeping the two
        /// consistent rests with the caller.
        /// </summary>
        public byte RawByteValue { get; }
        public bool DeviceAtERI { get; }
        public bool PatientNotifierTriggered { get; }
        public bool ProgrammedSinceLastInterrogation { get; }
        public bool RemoteCareAlertTriggered { get; }
        public bool ServiceApp { get; }

        /// <summary>
        /// Each argument is stored as given, and all properties are get-only, so an instance never
        /// changes after construction.
        /// </summary>
        public AdvertisedDeviceData(byte rawByteValue, bool deviceAtERI, bool patientNotifierTriggered, bool programmedSinceLastInterrogation, bool remoteCareAlertTriggered, bool serviceApp)
        {
            RawByteValue = rawByteValue;
            DeviceAtERI = deviceAtERI;
            PatientNotifierTriggered = patientNotifierTriggered;
            ProgrammedSinceLastInterrogation = programmedSinceLastInterrogation;
            RemoteCareAlertTriggered = remoteCareAlertTriggered;
            ServiceApp = serviceApp;
        }

        public override string ToString()
        {
            // The byte gets a literal 0x prefix ahead of the extension's hex text, and each flag
            // prints as True or False.
            return $"AdvertisedDeviceData[" +
                   $"RawByteValue=0x{RawByteValue.AsHexString(false)}, " +
                   $"DeviceAtERI={DeviceAtERI}, " +
                   $"PatientNotifierTriggered={PatientNotifierTriggered}, " +
                   $"ProgrammedSinceLastInterrogation={ProgrammedSinceLastInterrogation}, " +
                   $"RemoteCareAlertTriggered={RemoteCareAlertTriggered}, " +
                   $"ServiceApp={ServiceApp}]";
        }
    }
}
