/*
 * Json contract for a register reply: token fields under snake_case keys plus a userDeviceId, all
 * kept as strings, expires_in included.
 */
using Newtonsoft.Json;

namespace Cytebex.Services.MerlinDotNet.Json
{
	public class RegisterResponse
	{
		[JsonProperty(PropertyName = "scope")]
		public string Scope { get; set; }

		[JsonProperty(PropertyName = "token_type")]
		public string TokenType { get; set; }

		[JsonProperty(PropertyName = "access_token")]
		public string AccessToken { get; set; }

		[JsonProperty(PropertyName = "refresh_token")]
		public string RefreshToken { get; set; }

		[JsonProperty(PropertyName = "expires_in")]
		public string ExpiresIn { get; set; }

		[JsonProperty(PropertyName = "userDeviceId")]
		public string UserDeviceId { get; set; }

		public override string ToString()
		{
			// The output contains the raw access and refresh token values, so anything that logs
			// this string carries them too.
			return "RegisterResponse(scope=" + Scope + ", token_type=" + TokenType + ", access_token=" + AccessToken + ", refresh_token=" + RefreshToken + ", expires_in=" + ExpiresIn + "userDeviceId=" + UserDeviceId + ")";
		}
	}
}
