using System;
using Newtonsoft.Json;

namespace PatientApp.Cloud.IoTHubMessages
{
  // Serialization/deserialization format is automatically set by sub-class properties
  // ToString, Equals, and GetHashCode reflect on the specific sub-class being passed
  public abstract class AppLifeEvent : IAppLifeEvent
  {
    /// <summary>
    /// Each subclass returns a fixed string that identifies the message kind on the wire.
    /// </summary>
    [JsonProperty("type")]
    public abstract string Type { get; }

    [JsonProperty("azureId")]
    public string AzureId { get; set; }

    [JsonProperty("userRecordId")]
    public int UserRecordId { get; set; }

    /// <summary>
    /// Set at creation to UTC Unix milliseconds. Deserialization overwrites it when appTime is
    /// present.
    /// </summary>
    [JsonProperty("appTime")]
    public long AppTime { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  }
}
