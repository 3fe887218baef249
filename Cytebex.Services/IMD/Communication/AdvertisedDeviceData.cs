/*
 * Holds one raw byte together with five boolean flags, all set once by the constructor and exposed
 * as read-only properties, and renders them as one bracketed line of text.
 */
using Cytebex.Services.Platform.Common.Extensions;


namespace Cytebex.Services.IMD.Communication
{
    public class AdvertisedDeviceData
    {
        /// <summary>
        /// Stored next to the flags rather than decoded into them, so the byte and the flags agree
        /// only if the caller passes matching values.
        /// </summary>
        public byte RawByteValue { get; }

        public bool DeviceAtERI { get; }

        public bool PatientNotifierTriggered { get; }

        public bool ProgrammedSinceLastInterrogation { get; }

        public bool RemoteCareAlertTriggered { get; }

        public bool ServiceApp { get; }


        /// <summary>
        /// Each argument goes unchanged into its matching get-only property, so an instance cannot
        /// change after construction.
        /// </summary>
        public AdvertisedDeviceData(byte rawByteValue, bool deviceAtERI, bool patientNotifierTriggered, 
            bool programmedSinceLastInterrogation, bool remoteCareAlertTriggered, bool serviceApp)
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
            // The 0x prefix is added here, and string.Format prints each flag as True or False,
            // giving text such as DeviceAtERI=False.
            return string.Empty
                + "AdvertisedDeviceData[RawByteValue=0x" + RawByteValue.AsHexString(false) + ", "
                + string.Format("DeviceAtERI={0}, ", DeviceAtERI)
                + string.Format("PatientNotifierTriggered={0}, ", PatientNotifierTriggered)
                + string.Format("ProgrammedSinceLastInterrogation={0}, ", ProgrammedSinceLastInterrogation)
                + string.Format("RemoteCareAlertTriggered={0}, ", RemoteCareAlertTriggered)
                + string.Format("ServiceApp={0}]", ServiceApp);
        }
    }
}
