/*
 * Relationship refresh message holding a timestamp and an IMD bond credential, read from the key
 * patientAppIMDCredentialRecord.
 */
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
  public class RelationshipRefreshMessage
  {
    public const string Type = "relationshipRefresh";

    [JsonProperty("ts")]
    public long Ts { get; set; }

    [JsonProperty("patientAppIMDCredentialRecord")]
    public string ImdBondCredential { get; set; }
  }
}
