/*
 * Holds the Bluetooth Low Energy connection settings that Device hands to a session, each mapped
 * to a camelCase JSON key. Equals gives value equality over every setting, and ToString gives a
 * compact JSON form. The first twelve settings start as Invalid (-1) until something sets them.
 * The timeout, throughput and retry settings start from concrete defaults instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Cytebex.Services.IMD.Data
{
    /// <summary>
    /// Only the typed Equals below implements IEquatable; the comparison is field by field rather
    /// than by reference.
    /// </summary>
    public class BleConfigParams : IEquatable<BleConfigParams>
    {
        /// <summary>
        /// A parameter is considered valid if it is non-negative.
        /// </summary>
        public const int Invalid = -1;

        /// <summary>
        /// Connect through Mtu all default to Invalid. When Newtonsoft fills an instance from JSON
        /// that leaves one of these keys out, that setting keeps -1.
        /// </summary>
        [JsonProperty(PropertyName = "connect")]
        public int Connect { get; set; } = Invalid;

        [JsonProperty(PropertyName = "connectSupTimeout")]
        public int ConnectSupTimeout { get; set; } = Invalid;

        [JsonProperty(PropertyName = "idle")]
        public int Idle { get; set; } = Invalid;

        /// <summary>
        /// The JSON key must match the incoming name, so this spelling stays exactly as written;
        /// the same holds for the nominal counterpart below.
        /// </summary>
        [JsonProperty(PropertyName = "lowBatDataExchngeSupTimeout")]
        public int LowBatDataExchngeSupTimeout { get; set; } = Invalid;

        [JsonProperty(PropertyName = "lowBatLatency")]
        public int LowBatLatency { get; set; } = Invalid;

        [JsonProperty(PropertyName = "lowBatMaxInterval")]
        public int LowBatMaxInterval { get; set; } = Invalid;

        [JsonProperty(PropertyName = "lowBatMinInterval")]
        public int LowBatMinInterval { get; set; } = Invalid;

        [JsonProperty(PropertyName = "nominalDataExchngeSupTimeout")]
        public int NominalDataExchngeSupTimeout { get; set; } = Invalid;

        [JsonProperty(PropertyName = "nominalLatency")]
        public int NominalLatency { get; set; } = Invalid;

        [JsonProperty(PropertyName = "nominalMaxInterval")]
        public int NominalMaxInterval { get; set; } = Invalid;

        [JsonProperty(PropertyName = "nominalMinInterval")]
        public int NominalMinInterval { get; set; } = Invalid;

        [JsonProperty(PropertyName = "mtu")]
        public int Mtu { get; set; } = Invalid;

        /// <summary>
        /// From here on the defaults are concrete, so JSON that omits any of these keys leaves
        /// these values in place rather than -1.
        /// </summary>
        [JsonProperty(PropertyName = "reconnectTimeout")]
        public int ReconnectTimeout { get; set; } = 30 * 1000; // 30 seconds

        [JsonProperty(PropertyName = "defaultWriteTimeout")]
        public int DefaultWriteTimeout { get; set; } = 10 * 1000; // 10 seconds

        [JsonProperty(PropertyName = "defaultReadTimeout")]
        public int DefaultReadTimeout { get; set; } = 10 * 1000; // 10 seconds

        [JsonProperty(PropertyName = "minBytePerSecond")]
        public int MinBytePerSecond { get; set; } = 500; // 500 bps

        [JsonProperty(PropertyName = "commandRetryDelay")]
        public int CommandRetryDelay { get; set; } = 5 * 1000; // 5 seconds

        [JsonProperty(PropertyName = "maxCommandRetries")]
        public int MaxCommandRetries { get; set; } = 3;

        /// <summary>
        /// This is the only long-typed setting; Equals still compares it with plain equality like
        /// the int settings.
        /// </summary>
        [JsonProperty(PropertyName = "serviceAppConfirmationTime")]
        public long ServiceAppConfirmationTime { get; set; } = 5;

        /// <summary>
        /// Compares all nineteen settings by value. Two freshly constructed instances are therefore
        /// equal, and changing any single setting makes them unequal. A null argument gives false.
        /// A setting added to the class must also be added to this chain, or the comparison will
        /// ignore it.
        /// </summary>
        public bool Equals(BleConfigParams other)
        {
            if (other is null)
            {
                return false;
            }
            return Connect == other.Connect &&
                ConnectSupTimeout == other.ConnectSupTimeout &&
                Idle == other.Idle &&
                LowBatDataExchngeSupTimeout == other.LowBatDataExchngeSupTimeout &&
                LowBatLatency == other.LowBatLatency &&
                LowBatMaxInterval == other.LowBatMaxInterval &&
                LowBatMinInterval == other.LowBatMinInterval &&
                NominalDataExchngeSupTimeout == other.NominalDataExchngeSupTimeout &&
                NominalLatency == other.NominalLatency &&
                NominalMaxInterval == other.NominalMaxInterval &&
                NominalMinInterval == other.NominalMinInterval &&
                Mtu == other.Mtu &&
                ReconnectTimeout == other.ReconnectTimeout &&
                DefaultWriteTimeout == other.DefaultWriteTimeout &&
                DefaultReadTimeout == other.DefaultReadTimeout &&
                MinBytePerSecond == other.MinBytePerSecond &&
                CommandRetryDelay == other.CommandRetryDelay &&
                MaxCommandRetries == other.MaxCommandRetries &&
                ServiceAppConfirmationTime == other.ServiceAppConfirmationTime;
        }

        /// <summary>
        /// JObject.FromObject honours the JsonProperty names, and Formatting.None keeps everything
        /// on one line. A default instance starts as {"connect":-1,"connectSupTimeout":-1,... and
        /// ends with "maxCommandRetries":3,"serviceAppConfirmationTime":5}.
        /// </summary>
        public override string ToString() => JObject.FromObject(this).ToString(Formatting.None);
    }
}
