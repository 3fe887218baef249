using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;

namespace Cytebex.Platform.IMD.Data;

/// <summary>
/// [AMT] 5.3.2.18 Bluetooth Configuration XML
/// </summary>
public class SessionAttributes
{
    /// <summary>
    /// Sentinel for a setting that has no usable value; nothing in this class sets or checks it, so
    /// callers must compare against it themselves.
    /// </summary>
    public const int Invalid = -1;

    /// <summary>
    /// [Required] An integer value that is used to constrain the supervision timeout such that it is at least this value
    /// </summary>
    [JsonProperty("connectRetryTimeout")]
    public int ConnectRetryTimeout { get; set; }

    /// <summary>
    /// [Required] How much to delay (in seconds) the supervision timeout computed from the connection interval parameters.
    /// </summary>
    [JsonProperty("supervisionTimeoutDelay")]
    public int SupervisionTimeoutDelay { get; set; }

    /// <summary>
    /// [Required] The time in msec between connection retries after a disconnection.
    /// </summary>
    [JsonProperty("interConnectRetryTimeout")]
    public int InterConnectRetryTimeout { get; set; }

    /// <summary>
    /// [Optional] Supervision timeout in msec to use in low battery mode. Needed only if you want to override the
    /// default supervision timeout when the sensor battery is low (i.e. less than 478 mV)
    /// </summary>
    [JsonProperty("lowBattSupervisionTimeout")]
    public int LowBattSupervisionTimeout { get; set; }
        
    /// <summary>
    /// [Optional] Slave latency in msec to use in low battery mode. Needed only if you want to override the slave latency
    /// when the sensor battery is low (i.e. less than 478 mV)
    /// </summary>
    [JsonProperty("lowBattLatency")]
    public int LowBattLatency { get; set; }
        
    /// <summary>
    /// [Optional] Maximum connection interval in msec on a connection with a low battery device. Needed only if you want to
    /// specify this in the preferred connection interval (CIPCI) service
    /// </summary>
    [JsonProperty("lowBattMaxInterval")]
    public int LowBattMaxInterval { get; set; }
        
    /// <summary>
    /// [Optional] Minimum connection interval in msec on a connection with a low battery device. Needed only if you want to
    /// specify this in the CIPCI service
    /// </summary>
    [JsonProperty("lowBattMinInterval")]
    public int LowBattMinInterval { get; set; }

    /// <summary>
    /// [Optional] Supervision timeout in msec to use in normal mode. Needed only if you want to override the default supervision
    /// timeout when the sensor battery is normal (i.e. greater than or equal to 478 mV)
    /// </summary>
    [JsonProperty("normalSupervisionTimeout")]
    public int NormalSupervisionTimeout { get; set; }
        
    /// <summary>
    /// [Optional] Slave latency in msec to use in normal mode. Needed only if you want to override the slave latency when the sensor
    /// battery is normal (i.e. greater than or equal to 478)
    /// </summary>
    [JsonProperty("normalLatency")]
    public int NormalLatency { get; set; }
        
    /// <summary>
    /// [Optional] Maximum connection interval in msec on a connection with a normal battery device. Needed only if you want to
    /// specify this in the preferred connection interval (CIPCI) service
    /// </summary>
    [JsonProperty("normalMaxInterval")]
    public int NormalMaxInterval { get; set; }
        
    /// <summary>
    /// [Optional] Minimum connection interval in msec on a connection with a normal battery device. Needed only if you want to
    /// specify this in the CIPCI service
    /// </summary>
    [JsonProperty("normalMinInterval")]
    public int NormalMinInterval { get; set; }

    /// <summary>
    /// [Optional] Timeout in msec for creating an OS bond (effectively needed only in Android if bonding is turned on to
    /// assure confirmation of a created bond. Defaults to 120000 msec).
    /// </summary>
    [JsonProperty("osBondConfirmTimeout")]
    public int OsBondConfirmTimeout { get; set; }
        
    /// <summary>
    /// [Optional] Timeout in msec when sensor needs to yield to a non-BLE session on the link encryption command. 
    /// Needed only if you want to override the 60000 msec default value
    /// </summary>
    [JsonProperty("linkEncryptionYieldTimeout")]
    public int LinkEncryptionYieldTimeout { get; set; }

    /// <summary>
    /// [Optional] Maximum ATT MTU to use in negotiation of MTU value with a OS device
    /// </summary>
    [JsonProperty("attMTU")]
    public int AttMtu { get; set; }

    /// <summary>
    /// Has no documented unit or default; any property missing from the JSON stays 0, like the
    /// optional values above.
    /// </summary>
    [JsonProperty("findDevicesRetryTimeout")]
    public int FindDevicesRetryTimeout { get; set; }

    /// <summary>
    /// Writes every property on one line, including optional values still at 0, so an unset
    /// override shows up in the log as 0 rather than being left out.
    /// </summary>
    public override string ToString() => $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
}
