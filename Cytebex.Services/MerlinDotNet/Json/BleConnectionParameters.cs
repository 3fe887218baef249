/*
 * Json contracts for connection settings, read and written with Newtonsoft.Json.
 * BleConnectionParameters wraps an array of BleProxyConfig entries under the key "bleProxyConfig".
 * Each entry holds eleven long values: connect, idle and supervision timeouts, plus latency and
 * interval limits in a nominal set and a low-battery set. Both types override ToString so they can
 * be logged.
 */
using Newtonsoft.Json;
namespace Cytebex.Services.MerlinDotNet.Json
{
	public class BleConnectionParameters
	{
		[JsonProperty("bleProxyConfig")]
		public BleProxyConfig[] BleProxyConfig { get; set; }

		public override string ToString()
		{
			return string.Format(@"[BleConnectionParameters: BleProxyConfig={0}]", BleProxyConfig);
		}

	}

	public class BleProxyConfig
	{
		/// <summary>
		/// Deserialization binds on the attribute string, so each JsonProperty key must match the
		/// payload exactly; the C# property names can change freely.
		/// </summary>
		[JsonProperty("connect")]
		public long Connect { get; set; }

		[JsonProperty("connectSupTimeout")]
		public long ConnectSupTimeout { get; set; }

		[JsonProperty("idle")]
		public long Idle { get; set; }

		/// <summary>
		/// The key is spelled "Exchnge", and the payload is matched against that spelling, so it
		/// must stay as written for this value to bind.
		/// </summary>
		[JsonProperty("lowBatDataExchngeSupTimeout")]
		public long LowBatDataExchngeSupTimeout { get; set; }

		[JsonProperty("lowBatLatency")]
		public long LowBatLatency { get; set; }

		[JsonProperty("lowBatMaxInterval")]
		public long LowBatMaxInterval { get; set; }

		[JsonProperty("lowBatMinInterval")]
		public long LowBatMinInterval { get; set; }

		[JsonProperty("nominalDataExchngeSupTimeout")]
		public long NominalDataExchngeSupTimeout { get; set; }

		[JsonProperty("nominalLatency")]
		public long NominalLatency { get; set; }

		[JsonProperty("nominalMaxInterval")]
		public long NominalMaxInterval { get; set; }

		[JsonProperty("nominalMinInterval")]
		public long NominalMinInterval { get; set; }

		public override string ToString()
		{
			return string.Format(@"[BleProxyConfig: Connect={0}, ConnectSupTimeout={1}, Idle={2}, LowBatDataExchngeSupTimeout={3}, LowBatLatency={4}, LowBatMaxInterval={5}, LowBatMinInterval={6}, NominalDataExchngeSupTimeout={7}, NominalLatency={8}, NominalMaxInterval={9}, NominalMinInterval={10}]", Connect, ConnectSupTimeout, Idle, LowBatDataExchngeSupTimeout, LowBatLatency, LowBatMaxInterval, LowBatMinInterval, NominalDataExchngeSupTimeout, NominalLatency, NominalMaxInterval, NominalMinInterval);
		}
	}
}
