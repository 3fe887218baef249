/*
 * Holds the header values that AddSessionData writes into the session element. SessionId,
 * SessionStatus and Mode are read-only and return fixed values, and most other properties start
 * with defaults. ModelNumber converts an incoming hex string into text.
 */
using System;
using Cytebex.Platform.Common.Extensions;

namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    public class SessionData
    {
        public String SessionId
        {
            get { return ""; }
        }

        public String SessionStatus
        {
            get { return "LOADABLE"; }
        }

        public String SerialNumber { get; set; }

        private String _modelNumber;

        public String ModelNumber
        {
            get { return _modelNumber; }
            set
            {
                // The setter expects hex. It decodes the bytes as UTF-8 and strips NUL characters,
                // so hex "4100" becomes bytes 0x41 0x00, then "A\0", and finally "A".
                string asciiString = value.HexStringAsByteArray().Utf8Decode();
                // Remove null characters
                asciiString = asciiString.Replace("\0", string.Empty);

                _modelNumber = asciiString;
            }
        }

        public String FirmwareVersion { get; set; }
        public String DimVersion { get; set; }

        public String Mode
        {
            get { return "PRODUCTION_MODE"; }
        }

        public String HardwareVersion { get; set; } = "0000";
        public String ApplicationMode { get; set; } = "RAM_THERAPY_APP";
        public String ApplicationSatus { get; set; } = "RAM_THERAPY_APP";
        public String FamilyId { get; set; } = "UnityHV";
        public String ModelName { get; set; } = "---";
        public String ManufactureDate { get; set; } = "2018-08-15T00:00:00.0";
        public String PatientName { get; set; } = "";
        public String PatientId { get; set; } = "";
        public String ClinicId { get; set; } = "";
        public String UploadPreference { get; set; } = "";
        public String ExtModelName { get; set; } = "";
        public String ExtSerialNumber { get; set; } = "1";
        public String BuildRelease { get; set; } = "";
        public String ApplicationVersion { get; set; } = "";
        public String ContentVersion { get; set; } = "Unity1.5";
        public String RegionCode { get; set; } = "1";
        /// <summary>
        /// Captured when the object is constructed, in UTC, and reused as the timestamp of the
        /// session and of every snapshot.
        /// </summary>
        public DateTimeOffset DateTime { get; set; } = DateTimeOffset.UtcNow;
        public String RealtimeClock { get; set; } = "";
    }
}
