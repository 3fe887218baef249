/*
 * Receipt event reporting the outcome of a patient-app identity record refresh. The result code is
 * left out of JSON itself and is sent as both its integer value and its enum name.
 */
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
  public class PatientAppIdentityRecordRefreshReceipt : AppLifeEvent
  {
    public const string PatientAppIdentityRefreshReceiptType = "patientAppIdentityRecordRefreshReceipt";

    public override string Type => PatientAppIdentityRefreshReceiptType;

    [JsonProperty("messageTs")]
    public long MessageTs { get; set; }

    [JsonProperty("result")]
    public int Result => (int) ResultCode;

    [JsonProperty("resultDescription")]
    public string ResultDescription => ResultCode.ToString();
        
    [JsonIgnore]
    public ResultCode ResultCode { get; set; }
  }
}
