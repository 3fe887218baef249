using System;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information about an IMD Bonding process between the App and an IMD device
    /// </summary>
    public class ImdBondingStatus : AppLifeEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ImdBondingStatus()
        {
            // Logs the type and AppTime when the event is created. This also runs when the event
            // is deserialized, because Newtonsoft calls this constructor.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "imdBondingStatus";
        
        /// <summary>
        /// Version of application
        /// </summary>
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Model of the device
        /// </summary>
        [JsonProperty("abbreviatedModelNumber")]
        public string AbbreviatedModelNumber { get; set; }

        /// <summary>
        /// Signature that identified the device
        /// </summary>
        [JsonProperty("signedIMDPublicKey")]
        public string SignedIMDPublicKey { get; set; }

        /// <summary>
        /// Version of the device
        /// </summary>
        [JsonProperty("dimVersion")]
        public string DimVersion { get; set; }

        /// <summary>
        /// Result as an int
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// Result message
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();
        
        /// <summary>
        /// Not serialized directly. It appears as result (numeric value) and resultDescription
        /// (enum name), so both fields change if the enum is renumbered or renamed.
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}
