/*
 * Holds the app's settings in a form Newtonsoft.Json can read from and write to JSON, with each
 * property mapped to a camelCase key by its JsonProperty attribute. Every property except
 * ConnectivityCheckURI starts from a private constant, so keys absent from the JSON keep the
 * compiled-in values. PinnedUrls pairs host names with base64 key hashes, and the registration
 * host is cut from the registration URL by BaseUrl while the object is built. ToString turns the
 * object back into indented JSON with the same keys it was read with.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Cytebex.Config
{
    public class ApplicationConfiguration
    {
        #region Properties
        [JsonProperty(PropertyName = "azureRegistrationUrl")]
        public String AzureRegistrationUrl { get; set; } = _azureRegistrationUrl;

        [JsonProperty(PropertyName = "registerFunctionKey")]
        public String RegisterFunctionKey { get; set; } = _registerFunctionKey;

        [JsonProperty(PropertyName = "merlinDotNetSetupPublicKey")]
        public String MerlinDotNetSetupPublicKey { get; set; } = _merlinDotNetSetupPublicKey;

        /// <summary>
        /// Keys are bare host names with no scheme or path, each paired with a base64 hash.
        /// </summary>
        [JsonProperty(PropertyName = "pinnedUrls")]
        public Dictionary<String, String> PinnedUrls { get; set; } = new Dictionary<string, string>
        {
            {
                _merlinDotNetBaseUrl,
                _merlinDotNetPublicKeyHash
            },
            {
                BaseUrl(_azureRegistrationUrl),
                _azureDevPublicKeyHash
            }
        };

        [JsonProperty(PropertyName = "patientAppIdentityRecordIdentifier")]
        public String PatientAppIdentityRecordIdentifier { get; set; } = _patientAppIdentityRecordIdentifier;

        [JsonProperty(PropertyName = "bondCredentialIdentifier")]
        public String BondCredentialIdentifier { get; set; } = _bondCredentialIdentifier;

        /// <summary>
        /// Where the first reachability check goes until the registration reply names the address;
        /// null leaves the platform's default.
        /// </summary>
        [JsonProperty(PropertyName = "connectivityCheckURI")]
        public String ConnectivityCheckURI { get; set; }



        #endregion

        #region Private members
        /// <summary>
        /// These are defaults for the properties above and serve only as starting values that the
        /// JSON can override.
        /// </summary>
        private const String _azureRegistrationUrl = "https://registration.example/api/v1/register";
        private const String _azureDevPublicKeyHash  = "B5tHfbpq8W23LRzNATwAW6SVj9U1xImmASOo7W1n2fE=";
        private const String _registerFunctionKey = "<REGISTER_FUNCTION_KEY>";
        /// <summary>
        /// A PEM certificate kept in one string, with \r\n marking the breaks between its base64
        /// lines.
        /// </summary>
        private const String _merlinDotNetSetupPublicKey = "-----BEGIN CERTIFICATE-----\r\nMIID0TCCA3egAwIBAgITfAAAAwXw0zmbqO+j+AAAAAADBTAKBggqhkjOPQQDAjCB\r\nmTELMAkGA1UEBhMCdXMxETAPBgNVBAgTCElsbGlub2lzMRQwEgYDVQQHEwtBYmJv\r\ndHQgUGFyazEhMB8GA1UEChMYQWJib3R0IExhYm9yYXRvcmllcyBJbmMuMRIwEAYD\r\nVQQLEwlQcm9kIHRlY2gxKjAoBgNVBAMTIUFiYm90dCBFQ0MgSXNzdWluZyBQcm9k\r\ndWN0IFAtQ0EgMTAeFw0xOTExMDcxNTM1NDBaFw0yMjExMDYxNTM1NDBaMCUxIzAh\r\nBgNVBAMTGlByb2QgTkdRIFNldHVwIFNpZ25pbmcgS2V5MFkwEwYHKoZIzj0CAQYI\r\nKoZIzj0DAQcDQgAET74azZhEWVrbZoTM4c7ujVGsAzzzTmBTjEycY1zHY2K/fWON\r\nDduSLbdnbxvd2CXkPHG5Yuv+q+KHR/hmW81g16OCAg8wggILMDwGCSsGAQQBgjcV\r\nBwQvMC0GJSsGAQQBgjcVCP3UfIfJjVWHjYsXhqf0XaSkX4EjhNzbKoH/h3ECAWQC\r\nAQkwEwYDVR0lBAwwCgYIKwYBBQUHAwMwDgYDVR0PAQH/BAQDAgeAMFIGA1UdIARL\r\nMEkwRwYLKwYBBAHhYhQCAgEwODA2BggrBgEFBQcCARYqaHR0cDovL1AxLWNkcC5t\r\nZXJsaW4ubmV0L2NybC9DUFN1bW1hcnkucGRmMBsGCSsGAQQBgjcVCgQOMAwwCgYI\r\nKwYBBQUHAwMwHQYDVR0OBBYEFNk6cgbpNBNTeCz+tkVwdXOmgRURMB8GA1UdIwQY\r\nMBaAFGPkxy4FPZ2+u248LvRBEZ/Vx2ZJMF0GA1UdHwRWMFQwUqBQoE6GTGh0dHA6\r\nLy9QMS1jZHAubWVybGluLm5ldC9jcmwvQWJib3R0JTIwRUNDJTIwSXNzdWluZyUy\r\nMFByb2R1Y3QlMjBQLUNBJTIwMS5jcmwwgZUGCCsGAQUFBwEBBIGIMIGFMFgGCCsG\r\nAQUFBzAChkxodHRwOi8vUDEtY2RwLm1lcmxpbi5uZXQvY3JsL0FiYm90dCUyMEVD\r\nQyUyMElzc3VpbmclMjBQcm9kdWN0JTIwUC1DQSUyMDEuY3J0MCkGCCsGAQUFBzAB\r\nhh1odHRwOi8vUDEtY2RwLm1lcmxpbi5uZXQvb2NzcDAKBggqhkjOPQQDAgNIADBF\r\nAiEA8pGpaEvvrhjlKpmE/KVtcmC3QtFcHWsDtELbH7HW0OgCIHyu8LTLFjxUDe5N\r\nAuNBw4uWojgdBLVKkG8zqT8sHbqf\r\n-----END CERTIFICATE-----";
        private const String _merlinDotNetBaseUrl = "api.monitoring.example";
        private const String _merlinDotNetPublicKeyHash = "o8N4yfLpmDt8DeHb7n+6DlsEclox7TQT0M2L13rkOfU=";
        /// <summary>
        /// Dotted-number identifiers are passed through unchanged as property defaults.
        /// </summary>
        private const String _patientAppIdentityRecordIdentifier = "1.3.6.1.4.1.12514.20.2.4.11";
        private const String _bondCredentialIdentifier = "1.3.6.1.4.1.12514.20.2.4.12";
        #endregion

        #region Public methods

        /// <summary>
        /// Goes through JObject so the output uses the JsonProperty names, matching the keys of the
        /// configuration file.
        /// </summary>
        public override String ToString()
        {
            return JObject.FromObject(this).ToString();
        }

        private static String BaseUrl(string url)
        {
            if (url == null) return null;
            url = url.Replace("https://", String.Empty);
            var index = url.IndexOf('/');
            if(index != -1)
            {
                url = url.Substring(0, index);
            }
            return url;
        }
        #endregion
    }
}
