/*
 * Client for patient-validation and activation-code requests to a configured server. Callers reach
 * it through a lazily created shared instance. Before any request, ServerEnvironment must be set,
 * because the base URL, endpoint paths and public token are read from it. Each request builds a
 * query URL and sends the HeaderPayload as a JSON body. ExecuteAsync adds a bearer Authorization
 * header and the same payload again as a base64 userDeviceInfo header, then hands the call to the
 * injected IWeb service. Mock variants return canned replies with no network call.
 */
using Cytebex.Services.MerlinDotNet.Data;
using System.Net;
using Cytebex.Services.MerlinDotNet.Json;
using Cytebex.Services.Platform.Web;
using System.Threading.Tasks;
using System.Threading;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Common.ServiceLocator;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

namespace Cytebex.Services.MerlinDotNet
{
	public class MerlinDotNet : IMerlinDotNet
	{
		/// <summary>
		/// The Lazy uses PublicationOnly mode, so racing threads may each construct an instance;
		/// only the first one finished is published and returned from then on.
		/// </summary>
		public static IMerlinDotNet SharedInstance
		{
			get
			{
				return instance.Value;
			}
		}

		/// <summary>
		/// The field initializer resolves IWeb from the service locator on each construction, so
		/// IWeb must be registered before the first instance is built.
		/// </summary>
		protected readonly IWeb webServices = ServiceUtil.Get<IWeb>();

		public MerlinDotNet()
		{
		}

		/// <summary>
		/// ValidatePatient and RequestActivationCode read Url, the endpoint path and PublicToken
		/// from this object; if it is left null they throw a NullReferenceException when they build
		/// the URL.
		/// </summary>
		public virtual IServerEnvironmentData ServerEnvironment { get; set; }

		public async Task<WebResponse<T>> ValidatePatient<T>(string serialNumber, DateTime dateOfBirth, string activationCode, string deviceType, HeaderPayload headerPayload, CancellationToken cancellationToken) where T : ValidateResponse
		{
			KeyValuePair<string, string>[] queryParameters =
			{
				new KeyValuePair<string, string>("deviceserial", serialNumber),
				new KeyValuePair<string, string>("dob", dateOfBirth.Format("{0:yyyy-MM-dd}")),
				new KeyValuePair<string, string>("activationCode", activationCode),
				new KeyValuePair<string, string>("deviceType", deviceType)
			};

			// The endpoint path is appended to the base URL by plain string concatenation, so any
			// separating slash must already be present in one of the two values.
			Uri url = new Uri(webServices.BuildUrl(ServerEnvironment.Url + ServerEnvironment.Validate, queryParameters));

			// The same headerPayload travels twice: as this UTF-8 JSON body, and, because it is
			// also passed to ExecuteAsync, as the encoded userDeviceInfo header.
			StringContent content = new StringContent(JObject.FromObject(headerPayload).ToString(), System.Text.Encoding.UTF8, "application/json");
			return await ExecuteAsync<T>(HttpMethod.Post, AuthHeaderType.Public, url, cancellationToken, TimeSpan.FromSeconds(60), headerPayload, content);
		}

		public async Task<WebResponse<T>> RequestActivationCode<T>(string contactType, string userRecordId, HeaderPayload headerPayload, CancellationToken cancellationToken) where T : ValidateResponse
		{
			KeyValuePair<string, string>[] queryParameters =
			{
				new KeyValuePair<string, string>("contactTypeKey", contactType),
				new KeyValuePair<string, string>("userRecordId", userRecordId),
			};

			// Same flow as ValidatePatient, but with the ActivationCode path and two query
			// parameters.
			Uri url = new Uri(webServices.BuildUrl(ServerEnvironment.Url + ServerEnvironment.ActivationCode, queryParameters));
			StringContent content = new StringContent(JObject.FromObject(headerPayload).ToString(), System.Text.Encoding.UTF8, "application/json");

			return await ExecuteAsync<T>(HttpMethod.Post, AuthHeaderType.Public, url, cancellationToken, TimeSpan.FromSeconds(60), headerPayload, content);
		}

		/// <summary>
		/// Returns an already completed task with a fixed response. pkiKey picks the code "VSCC" or
		/// "RNEX". The error case still carries the response body, with status Error and HTTP 500
		/// instead of Successful and 202.
		/// </summary>
		public Task<WebResponse<ValidateResponse>> MockValidatePatient(bool pkiKey, bool isInternalServerError = false)
		{
			Log.Debug(LogEnum.Connection, args: pkiKey);

			ValidateResponse response = new ValidateResponse()
			{
				UserRecordId = 0,
				UserContacts = new Contacts()
				{
					Email = "mock@mock.com",
					PrimaryPhone = "000-000-0000"
				},
				ValidationResponse = new ACValidationResponse()
				{
					Code = (pkiKey) ? "VSCC" : "RNEX",
					Message = "MOCK"
				},
				AbbreviatedModelNumber = "0106070001"
			};

			if (isInternalServerError)
			{
				return Task.FromResult(new WebResponse<ValidateResponse>(ResponseStatus.Error, response, HttpStatusCode.InternalServerError));
			}
			else
			{
				return Task.FromResult(new WebResponse<ValidateResponse>(ResponseStatus.Successful, response, HttpStatusCode.Accepted));
			}
		}

		public Task<WebResponse<ValidateResponse>> MockRequestActivationCode(bool isInternalServerError = false)
		{
			Log.Debug(LogEnum.Connection);

			// The code is always "RNEX" here; only isInternalServerError changes the outcome.
			ValidateResponse response = new ValidateResponse()
			{
				UserRecordId = 0,
				UserContacts = new Contacts()
				{
					Email = "mock@mock.com",
					PrimaryPhone = "000-000-0000"
				},
				ValidationResponse = new ACValidationResponse()
				{
					Code = "RNEX",
					Message = "MOCK"
				},
				AbbreviatedModelNumber = "0106070001"
			};

			if (isInternalServerError)
			{
				return Task.FromResult(new WebResponse<ValidateResponse>(ResponseStatus.Error, response, HttpStatusCode.InternalServerError));
			}
			else
			{
				return Task.FromResult(new WebResponse<ValidateResponse>(ResponseStatus.Successful, response, HttpStatusCode.Accepted));
			}
		}

		private async Task<WebResponse<T>> ExecuteAsync<T>(HttpMethod httpMethod, AuthHeaderType authHeaderType,
			Uri url, CancellationToken cancellationToken, TimeSpan timeout, HeaderPayload userDeviceInfo = null, HttpContent content = null) where T : class
		{
			NameValueCollection headers = new NameValueCollection();

			// No Authorization header is added for AuthHeaderType.None; other types get one from
			// GetAuthHeaders.
			if (authHeaderType != AuthHeaderType.None)
			{
				(string headerKey, string value) = GetAuthHeaders(authHeaderType);
				headers.Add(headerKey, value);
			}

			if (null != userDeviceInfo)
			{
				// Encoding chain: JSON text, then UTF-8 bytes, then URL-safe base64, stored under
				// "userDeviceInfo". The full JSON is also written to the info log first.
				string headerAsString = JsonConvert.SerializeObject(userDeviceInfo);
				Log.Info(LogEnum.Json, args: headerAsString);
				byte[] headerAsBytes = headerAsString.Utf8Encode();
				string base64EncodedHeader = headerAsBytes.Base64UrlSafeEncode();
				headers.Add("userDeviceInfo", base64EncodedHeader);
			}

			// ConfigureAwait(false) lets the rest of this method run off the caller's
			// synchronization context, since nothing after the await needs it.
			WebResponse<T> response = await webServices.ExecuteAsync<T>(httpMethod, url, cancellationToken, timeout, headers, content).ConfigureAwait(false);

			// A null response skips logging, and only HTTP 500 logs the URL; every response, null
			// included, is returned unchanged.
			if (response != null && response.ResponseCode == HttpStatusCode.InternalServerError)
			{
				Log.Info(LogEnum.Connection, args: url);
			}
			return response;
		}

		private (string, string) GetAuthHeaders(AuthHeaderType authHeaderType)
		{
			// Return null if authHeaderType not recognized
			(string, string) result = (null, null);
			// Public maps to a bearer token from ServerEnvironment.PublicToken, and Private maps
			// to the secure header.
			if (authHeaderType == AuthHeaderType.Public)
			{
				result = GetPublicAuthorizationHeader();
			}
			else if (authHeaderType == AuthHeaderType.Private)
			{
				result = GetSecureAuthorizationHeader();
			}
			return result;
		}

		/// <summary>
		/// Same type-to-header mapping as GetAuthHeaders, but written straight onto an
		/// HttpRequestMessage; any other type adds nothing.
		/// </summary>
		private void AddAuthHeaders(AuthHeaderType authHeaderType, HttpRequestMessage request)
		{
			if (authHeaderType == AuthHeaderType.Public)
			{
				(string headerKey, string value) = GetPublicAuthorizationHeader();
				request.Headers.Add(headerKey, value);
			}
			else if (authHeaderType == AuthHeaderType.Private)
			{
				(string headerKey, string value) = GetSecureAuthorizationHeader();
				request.Headers.Add(headerKey, value);
			}
		}

		private (string, string) GetPublicAuthorizationHeader()
		{
			return("Authorization", "Bearer " + ServerEnvironment.PublicToken);
		}

		private  (string, string) GetSecureAuthorizationHeader()
		{
			string accessTokenBase64 = ""; 
			return("Authorization", "Bearer " + accessTokenBase64);
		}

		private static Lazy<IMerlinDotNet> instance = new Lazy<IMerlinDotNet>(() => new MerlinDotNet(), LazyThreadSafetyMode.PublicationOnly);
	}
}
