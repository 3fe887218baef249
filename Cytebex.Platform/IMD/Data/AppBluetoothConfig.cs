using Cytebex.Services.Workflow.Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

namespace Cytebex.Platform.IMD.Data;

/// <summary>
/// [AMT] 5.3.2.18 Bluetooth Configuration XML
/// </summary>
public class AppBluetoothConfig
{
    /// <summary>
    /// The repeat interval in msec for the drop-down reminder toast that displays for a suspended device.
    /// </summary>
    [JsonProperty("reconnectTimeout")]
    public int ReconnectTimeout { get; set; }

    /// <summary>
    /// Fixed timeout of the write command in msec.
    /// </summary>
    [JsonProperty("defaultWriteTimeout")]
    public int DefaultWriteTimeout { get; set; }

    /// <summary>
    /// Fixed timeout of the request-response command in msec that waits for response.
    /// </summary>
    [JsonProperty("defaultReadTimeout")]
    public int DefaultReadTimeout { get; set; }

    /// <summary>
    /// Data rate for minimum transfer time in bytes per second.
    /// </summary>
    [JsonProperty("minBytePerSecond")]
    public int MinBytePerSecond { get; set; }

    /// <summary>
    /// Fixed timeout between re-transmit attempts in msec.
    /// </summary>
    [JsonProperty("commandRetryDelay")]
    public int CommandRetryDelay { get; set; }

    /// <summary>
    /// Number of retransmit attempts.
    /// </summary>
    [JsonProperty("maxCommandRetries")]
    public int MaxCommandRetries { get; set; }

    /// <summary>
    /// Timeout in msec for a service app to confirm an “Idempotent API” command (like Start),
    /// or if specified to not confirm an API command (zero),
    /// </summary>
    [JsonProperty("serviceAppConfirmationTime")]
    public int ServiceAppConfirmationTime { get; set; }

    /// <summary>
    /// Payload of the BLE Session Confirmation message that a service app sends at session start
    /// </summary>
    [JsonProperty("bleSessionConfirmationPayload")]
    public string BleSessionConfirmationPayload { get; set; }

    /// <summary>
    /// Logs the full type name followed by every property as single-line JSON, using the
    /// JsonProperty names, so the output keys match the input keys.
    /// </summary>
    public override string ToString() => $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
}
