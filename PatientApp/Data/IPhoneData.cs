/*
 * Description of the device and app, the type passed to ICloudFunctions.SendPhoneProfile and
 * ICloud.ConnectToAzure.
 */
using PatientApp.Cloud.IoTHubMessages;
using System;

namespace PatientApp.Data
{
    public interface IPhoneData
    {
        string AppVer { get; set; }

        string AppModel { get; set; }

        string Os { get; set; }

        string OsVer { get; set; }

        string Make { get; set; }

        string Model { get; set; }

        string Locale { get; set; }

        string ScreenDensity { get; set; }

        /// <summary>
        /// Screen size and density are held as strings, not numbers.
        /// </summary>
        string ScreenHeight { get; set; }

        string ScreenWidth { get; set; }

        /// <summary>
        /// Both upgrade fields are nullable, so a phone without a recorded upgrade can leave the
        /// timestamp and the status unset.
        /// </summary>
        DateTimeOffset? LastSuccessfulAppUpgrade { get; set; }

        ResultCode? AppSwUpgradeStatus { get; set; }

        string Mtx { get; set; }

        string IMEINumber { get; set; }

        string Jurisdiction { get; set; }
    }
}
