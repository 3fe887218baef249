/*
 * Json contract for a profile manifest. The payload keys are numeric strings, and each key is
 * bound to a named string property through its JsonProperty attribute. A float schema version sits
 * beside them under "manifestSchemaVersion". Keys fall into groups: 100, then 200–250, then
 * 300–350, and the script entries at 800–850.
 */
using Newtonsoft.Json;

namespace Cytebex.Services.MerlinDotNet.Json
{
	public class ProfileManifest
	{
		[JsonProperty(PropertyName = "manifestSchemaVersion")]
		public float SchemaVersion { get; set; }

		/// <summary>
		/// Only the attribute's numeric key binds the value. Adding an entry means adding a
		/// property whose attribute carries the matching key string; the property name is just a
		/// label.
		/// </summary>
		[JsonProperty(PropertyName = "100")]
		public string SystemProfile { get; set; }

		[JsonProperty(PropertyName = "200")]
		public string ScheduledFollowUp { get; set; }

		[JsonProperty(PropertyName = "210")]
		public string ScheduledDeviceCheck { get; set; }

		[JsonProperty(PropertyName = "220")]
		public string UnscheduledFollowUp { get; set; }

		[JsonProperty(PropertyName = "230")]
		public string RemoteProgramming { get; set; }

		[JsonProperty(PropertyName = "240")]
		public string ParameterSync { get; set; }

		[JsonProperty(PropertyName = "250")]
		public string DeviceProfile { get; set; }

		[JsonProperty(PropertyName = "300")]
		public string Maintenance { get; set; }

		[JsonProperty(PropertyName = "310")]
		public string HeartBeat { get; set; }

		[JsonProperty(PropertyName = "320")]
		public string ServerProfile { get; set; }

		[JsonProperty(PropertyName = "330")]
		public string Clinic { get; set; }

		[JsonProperty(PropertyName = "340")]
		public string Notification { get; set; }

		[JsonProperty(PropertyName = "350")]
		public string PhoneTx { get; set; }

		[JsonProperty(PropertyName = "800")]
		public string ScheduledFollowUpScript { get; set; }

		[JsonProperty(PropertyName = "810")]
		public string PatientActivatorScript { get; set; }

		[JsonProperty(PropertyName = "820")]
		public string ScheduledDeviceCheckScript { get; set; }

		[JsonProperty(PropertyName = "830")]
		public string RemoteProgrammingScript { get; set; }

		[JsonProperty(PropertyName = "840")]
		public string ParameterSyncScript { get; set; }

		[JsonProperty(PropertyName = "850")]
		public string PatientActivatorOnlyScript { get; set; }
	}
}
