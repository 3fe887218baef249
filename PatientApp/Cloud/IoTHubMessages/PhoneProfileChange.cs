using System;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using PatientApp.Data;

namespace PatientApp.Cloud.IoTHubMessages
{
    /// <summary>
    /// Information of the Phone
    /// </summary>
    public class PhoneProfileChange : AppLifeEvent
    {
        /// <summary>
        /// Constructor for deserialization
        /// </summary>
        public PhoneProfileChange()
        {
            // Parameterless so that Newtonsoft can construct the object. It logs the type and
            // AppTime the same way as the filling constructor.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
        }
        
        /// <summary>
        /// Constructor that fills the message from the phone data
        /// </summary>
        /// <param name="phoneData"></param>
        /// <param name="autoTimeSetting"></param>
        /// <param name="resultCode"></param>
        public PhoneProfileChange(IPhoneData phoneData, AutoTimeSettingType autoTimeSetting, ResultCode resultCode)
        {
            // phoneData must be non-null. Every value below is copied unchanged, with no
            // validation or trimming.
            Log.Verify(LogEnum.CloudH3, null, Type, AppTime);
            AppVersion = phoneData.AppVer;
            AppModel = phoneData.AppModel;
            Os = phoneData.Os;
            OsVersion = phoneData.OsVer;
            // The enum is sent as its underlying number, so renumbering AutoTimeSettingType
            // changes the value on the wire.
            AutoTimeEnabled = (int)autoTimeSetting;
            // Phone fields map to differently named wire fields: ScreenDensity to screen, Make to
            // manufacturer, Model to buildModel.
            Screen = phoneData.ScreenDensity;
            Manufacturer = phoneData.Make;
            Mtx = phoneData.Mtx;
            // The JSON name keeps the uppercase spelling IMEINumber.
            IMEINumber = phoneData.IMEINumber;
            BuildModel = phoneData.Model;
            Locale = phoneData.Locale;
            AutoTimeEnabled = (int)autoTimeSetting;
            ResultCode = resultCode;
        }
        
        /// <summary>
        /// Type of message
        /// </summary>
        [JsonProperty("type")]
        public override string Type => "phoneProfileChange";

        /// <summary>
        /// Version of application
        /// </summary>
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Version of model
        /// </summary>
        [JsonProperty("appModel")]
        public string AppModel { get; set; }

        /// <summary>
        /// Type of Operating system
        /// </summary>
        [JsonProperty("os")]
        public string Os { get; set; }

        /// <summary>
        ///  Version of operating system
        /// </summary>
        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }

        /// <summary>
        /// Manufacturer of phone
        /// </summary>
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Mtx of the phone
        /// </summary>
        [JsonProperty("mtx")]
        public string Mtx { get; set; }

        /// <summary>
        /// Phone IMEI
        /// </summary>
        [JsonProperty("IMEINumber")]
        public string IMEINumber { get; set; }

        /// <summary>
        /// Build model of phone
        /// </summary>
        [JsonProperty("buildModel")]
        public string BuildModel { get; set; }

        /// <summary>
        /// Type of screen
        /// </summary>
        [JsonProperty("screen")]
        public string Screen { get; set; }

        /// <summary>
        /// Location of phone
        /// </summary>
        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// Is auto time set in phone
        /// </summary>
        [JsonProperty("autoTimeEnabled")]
        public int AutoTimeEnabled { get; set; }

        /// <summary>
        /// Result as an integer
        /// </summary>
        [JsonProperty("result")]
        public int Result => (int) ResultCode;
        
        /// <summary>
        /// Description of results
        /// </summary>
        [JsonProperty("resultDescription")]
        public string ResultDescription => ResultCode.ToString();

        /// <summary>
        /// Not sent itself. It goes out as result and resultDescription, so renaming an enum member
        /// changes resultDescription on the wire.
        /// </summary>
        [JsonIgnore]
        public ResultCode ResultCode { get; set; }
    }
}
