/*
 * Holds the header values for a session record. SessionId, SessionStatus and Mode are fixed, while
 * the other fields have defaults that callers may overwrite. ModelNumber is the only property that
 * changes its input on set. DateTime defaults to the UTC time at which the instance is created.
 */
using System;

using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;

using Newtonsoft.Json;

namespace Cytebex.Services.Workflow.SessionRecord
{
    public class SessionData
    {
        public string SessionId => "";
        public string SessionStatus => "LOADABLE";
        public string SerialNumber { get; set; }
        public string ModelNumber
        {
            get { return _modelNumber; }
            set
            {
                // The setter expects a hex string. It decodes those bytes as UTF-8 and then
                // removes NUL characters, so padding bytes do not end up in the stored model
                // number.
                string convertedString = value.HexStringAsByteArray().Utf8Decode();
                convertedString = convertedString.Replace("\0", string.Empty);
                _modelNumber = convertedString;

            }
        }

        public string FirmwareVersion { get; set; }

        public string DimVersion { get; set;}

        public string Mode => "PRODUCTION_MODE";

        public string HardwareVersion { get; set; } = "0000";
        public string ApplicationMode { get; set; } = "RAM_THERAPY_APP";  
        public string ApplicationSatus { get; set; } = "RAM_THERAPY_APP";
        public string FamilyId { get; set; } = "UnityHV";
        public string ModelName { get; set; } = "---";
        public string ManufactureDate { get; set; } = "2018-08-15T00:00:00.0";
        public string PatientName { get; set; } = "";
        public string PatientId { get; set; } = "";
        public string ClinicId { get; set;} = "";
        public string UploadPreference { get; set;} = "";
        public string ExtModelName { get; set; } = "";
        public string ExtSerialNumber { get; set;} = "1";
        public string BuildRelease { get; set;} = "";
        public string ApplicationVersion { get; set;} = "";
        public string ContentVersion { get; set; } = "Unity1.5";        
        public string RegionCode { get; set; } = "1";
        /// <summary>
        /// This default is taken once, when the object is constructed, and not when the record is
        /// later written.
        /// </summary>
        public DateTimeOffset DateTime { get; set; } = DateTimeOffset.UtcNow;
        public string RealtimeClock { get; set; } = "";

        private string _modelNumber;

    }
}
