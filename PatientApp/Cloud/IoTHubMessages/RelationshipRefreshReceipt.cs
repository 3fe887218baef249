/*
 * Receipt event for a relationship refresh. It sends the shared event fields plus a message
 * timestamp, and the result code as both its integer value and its enum name.
 */
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
  public class RelationshipRefreshReceipt : AppLifeEvent
  {
    public const string RelationshipRefreshReceiptType = "relationshipRefreshReceipt";
    public override string Type => RelationshipRefreshReceiptType;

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
