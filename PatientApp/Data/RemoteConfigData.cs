using System.Collections.Generic;
using Cytebex.Services.IMD.Data;
using Cytebex.Services.Platform.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PatientApp.Data
{
    /// <summary>
    /// Desired info from Azure.
    /// </summary>
    public class DesiredData
    {
        /// <summary>
        /// Gets or sets the desired info.
        /// </summary>
        /// <value>The desired info.</value>
        [JsonProperty(PropertyName = "desired")]
        public RemoteConfigData Desired { get; set; }
    }

    /// <summary>
    /// Azure configuration information sent to the app on startup.
    /// </summary>
    public class RemoteConfigData : IRemoteConfigData
    {
        /// <summary>
        /// Gets or sets the messages length for session records.
        /// </summary>
        /// <value>The session record message length.</value>
        [JsonProperty(PropertyName = "sessionRecordMessageLength")]
        public int? SessionRecordMessageLength { get; set; }

        /// <summary>
        /// Gets or sets the min available storage.
        /// </summary>
        /// <value>The min available storage.</value>
        [JsonProperty(PropertyName = "minAvailableStorage")]
        public int? MinAvailableStorage { get; set; }

        /// <summary>
        /// Gets or sets the timeout until a session receipt is received from the cloud.
        /// </summary>
        /// <value>The session record receipt timeout.</value>
        [JsonProperty(PropertyName = "sessionRecordReceiptTimeout")]
        public int? SessionRecordReceiptTimeout { get; set; }

        /// <summary>
        /// Gets or sets the size of the queue to send session to the cloud.
        /// </summary>
        /// <value>The size of the max queue.</value>
        [JsonProperty(PropertyName = "maxQueueDepth")]
        public int? MaxQueueDepth { get; set; }

        /// <summary>
        /// Gets or sets the timeout when the app is doing post-market pairing.
        /// </summary>
        /// <value>The timeout when the app is doing post market pairing.</value>
        [JsonProperty(PropertyName = "pairingTimeout")]
        public int? PairingTimeout { get; set; }

        /// <summary>
        /// Gets or sets the length of the ERI activation code.
        /// </summary>
        /// <value>The length of the ERI activation code.</value>
        [JsonProperty(PropertyName = "activationCodeLength")]
        public int? ActivationCodeLength { get; set; }

        /// <summary>
        /// Gets or sets the gtin.
        /// </summary>
        /// <value>The gtin.</value>
        [JsonProperty(PropertyName = "gtin")]
        public string GTIN { get; set; }

        /// <summary>
        /// Gets or sets the compatibility utility.
        /// </summary>
        /// <value>The compatibility utility.</value>
        [JsonProperty(PropertyName = "compatibility")]
        public CompatibilityUtil Compatibility { get; set; }

        /// <summary>
        /// Gets or sets the BLE configuration parameters.
        /// </summary>
        /// <value>The ble config parameters.</value>
        [JsonProperty(PropertyName = "bleConfigParams")]
        public BleConfigParams BleConfigParams { get; set; }

        /// <summary>
        /// Gets or sets the GUI.
        /// </summary>
        /// <value>The GUI.</value>
        [JsonProperty(PropertyName = "gui")]
        public Gui Gui { get; set; }

        /// <summary>
        /// Gets or sets the content URLs.
        /// </summary>
        /// <value>The content URLs.</value>
        [JsonProperty(PropertyName = "contentUrls")]
        public ContentUrls ContentUrls { get; set; }

        /// <summary>
        /// Gets or sets the contact info.
        /// </summary>
        /// <value>The contact info.</value>
        [JsonProperty(PropertyName = "techSupportContact")]
        public string TechSupportContact { get; set; }

        /// <summary>
        /// Gets or sets the heart devices.
        /// </summary>
        /// <value>The heart device.</value>
        [JsonProperty(PropertyName = "heartDevices")]
        public IEnumerable<MyHeartDevice> HeartDevices { get; set; }

        /// <summary>
        /// Gets or sets the server environment data.
        /// </summary>
        /// <value>The server environment data.</value>
        [JsonProperty(PropertyName = "environment")]
        public ServerEnvironmentData ServerEnvironmentData { get; set; }

        /// <summary>
        /// Gets or sets if there is a DAO among the App communication.
        /// </summary>
        /// <value><c>true</c> if DAO has been found; otherwise, <c>false</c>.</value>
        [JsonProperty(PropertyName = "syncDAO")]
        public bool? SyncDAO { get; set; }

        /// <summary>
        /// Gets or sets the Battery Optimization Prompt Redisplay Interval.
        /// </summary>
        /// <value>The battery Optimization Message redisplay interval.</value>
        [JsonProperty(PropertyName = "batteryOptimizationRedisplayInterval")]
        public int? BatteryOptimizationRedisplayInterval { get; set; }

        /// <summary> 
        /// Gets or sets the Connectivity check timeout.
        /// </summary>
        /// <value>The Connectivity check timeout.</value>
        [JsonProperty(PropertyName = "connectivityCheckTimeout")]
        public int? ConnectivityCheckTimeout { get; set; }

        /// <summary>
        /// Gets or sets the Connectivity check URI.
        /// </summary>
        /// <value>The Connectivity check URI.</value>
        [JsonProperty(PropertyName = "connectivityCheckURI")]
        public string ConnectivityCheckURI { get; set; }

        /// <summary>
        /// Gets or sets the Connectivity check retry count.
        /// </summary>
        /// <value>The Connectivity check retry count.</value>
        [JsonProperty(PropertyName = "connectivityCheckRetryCount")]
        public int? ConnectivityCheckRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the Http ping initial delay.
        /// </summary>
        /// <value>The Http ping initial delay.</value>
        [JsonProperty(PropertyName = "hTTPPingInitialDelay")]
        public int? HTTPPingInitialDelay { get; set; }

        /// <summary>
        /// Gets or sets the Http request retry count.
        /// </summary>
        /// <value>The Http request retry count.</value>
        [JsonProperty(PropertyName = "hTTPRequestRetryCount")]
        public int? HTTPRequestRetryCount { get; set; }

        /// <summary>
        /// Gets or sets the BLE session confirmation which holds data for 
        /// patient being in a low risk environment and feedback from patient
        /// about how long it took the app to receive a cloud response.
        /// </summary>
        /// <value>The BLE session confirmation.</value>
        [JsonProperty(PropertyName = "bleSessionConfirmation")]
        public BleSessionConfirmation BleSessionConfirmation { get; set; }

        /// <summary>
        /// Gets or sets the azure configuration information.
        /// </summary>
        /// <value>The azure config.</value>
        [JsonProperty(PropertyName = "azureConfig")]
        public AzureConfig AzureConfig { get; set; }

        /// <summary>
        /// Gets or sets the public certificate pinning key associated with the DEVICE/Merlin.NET DAO Registration function.
        /// </summary>
        /// <value>The Register Function Certificate PublicHash.</value>
        [JsonProperty(PropertyName = "RF_CPH")]
        public string RegisterFunctionCertificatePublicHash { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.RemoteConfigData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.RemoteConfigData"/>.</returns>
        public override string ToString()
        {
            // Formatting.None keeps the whole config on one log line. Nested objects are written
            // by Json.NET under their JsonProperty names, not through their own ToString
            // overrides. Settings absent from the received JSON show as null.
            return $"{GetType()}=" + JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Compatibility utility.
    /// </summary>
    public class CompatibilityUtil
    {
        /// <summary>
        /// Gets or sets the warning state.
        /// e.g. NONE, WARN, UPDATE, DISABLE
        /// </summary>
        /// <value>The warning state.</value>
        [JsonProperty(PropertyName = "state")]
        public string State { get; set; }

        /// <summary>
        /// Gets or sets the interval in minutes.
        /// When dismissing a warning, the warning should
        /// not be shown again for this interval time.
        /// </summary>
        /// <value>The interval.</value>
        [JsonProperty(PropertyName = "interval")]
        public int Interval { get; set; }

        /// <summary>
        /// Gets or sets the title of the warning dialog box.
        /// </summary>
        /// <value>The title.</value>
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the description of the warning dialog box.
        /// </summary>
        /// <value>The description.</value>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.CompatibilityUtil"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.CompatibilityUtil"/>.</returns>
        public override string ToString()
        {
            // State stays the raw string from the JSON; nothing here checks it against NONE, WARN,
            // UPDATE or DISABLE. Interval is a plain int, so a missing "interval" reads as 0
            // minutes.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// GUI.
    /// </summary>
    public class Gui
    {
        /// <summary>
        /// Gets or sets the background color.
        /// </summary>
        /// <value>The background color.</value>
        [JsonProperty(PropertyName = "backgroundColor")]
        public int BackgroundColor { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.Gui"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.Gui"/>.</returns>
        public override string ToString()
        {
            // BackgroundColor is a plain int, so a missing "backgroundColor" reads as 0 and cannot
            // be told apart from an explicit 0.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Content URLs.
    /// </summary>
    public class ContentUrls
    {
        /// <summary>
        /// Gets or sets the locale.
        /// </summary>
        /// <value>The locale.</value>
        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }

        /// <summary>
        /// Gets or sets the TNC.
        /// </summary>
        /// <value>The TNC.</value>
        [JsonProperty(PropertyName = "tnc")]
        public string Tnc { get; set; }

        /// <summary>
        /// Gets or sets the FAQ.
        /// </summary>
        /// <value>The FAQ.</value>
        [JsonProperty(PropertyName = "faq")]
        public string Faq { get; set; }

        /// <summary>
        /// Gets or sets the demo.
        /// </summary>
        /// <value>The demo.</value>
        [JsonProperty(PropertyName = "demo")]
        public string Demo { get; set; }

        /// <summary>
        /// Gets or sets the strings.
        /// </summary>
        /// <value>The strings.</value>
        [JsonProperty(PropertyName = "strings")]
        public string Strings { get; set; }

        /// <summary>
        /// Json.NET creates instances through this constructor and then sets properties by their
        /// JsonProperty names. Without it, Json.NET would bind JSON values to the five-argument
        /// constructor's parameters by name instead.
        /// </summary>
        public ContentUrls()
        {
        }

        /// <summary>
        /// All five parameters are strings, so swapped arguments compile without complaint. Callers
        /// depend on the order locale, tnc, faq, demo, strings.
        /// </summary>
        public ContentUrls(string locale, string tnc, string faq, string demo, string strings)
        {
            Locale = locale;
            Tnc = tnc;
            Faq = faq;
            Demo = demo;
            Strings = strings;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ContentUrls"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ContentUrls"/>.</returns>
        public override string ToString()
        {
            // One-line JSON keyed by the JsonProperty names.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// My heart device.
    /// </summary>
    public class MyHeartDevice
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>The model.</value>
        [JsonProperty(PropertyName = "model")]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the implant date.
        /// </summary>
        /// <value>The implant date.</value>
        [JsonProperty(PropertyName = "implantDate")]
        public System.DateTime ImplantDate { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.MyHeartDevice"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.MyHeartDevice"/>.</returns>
        public override string ToString()
        {
            // ImplantDate is not nullable, so a missing "implantDate" reads as DateTime.MinValue
            // rather than null.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Server environment data.
    /// </summary>
    public class ServerEnvironmentData : Cytebex.Services.MerlinDotNet.Data.IServerEnvironmentData
    {
        /// <summary>
        /// Gets or sets the name of the environment.
        /// </summary>
        /// <value>The name of the environment.</value>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the url.
        /// </summary>
        /// <value>The url.</value>
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the secure URL.
        /// </summary>
        /// <value>The secure URL.</value>
        [JsonProperty(PropertyName = "secureurl")]
        public string SecureUrl { get; set; }

        /// <summary>
        /// Gets or sets the public token.
        /// </summary>
        /// <value>The public token.</value>
        [JsonProperty(PropertyName = "publicToken")]
        public string PublicToken { get; set; }

        /// <summary>
        /// Gets or sets the refresh API URL.
        /// </summary>
        /// <value>The refresh API URL.</value>
        [JsonProperty(PropertyName = "refreshApiUrl")]
        public string RefreshApiUrl { get; set; }

        /// <summary>
        /// Gets or sets the refresh API auth token.
        /// </summary>
        /// <value>The refresh API auth token.</value>
        [JsonProperty(PropertyName = "refreshApiAuthToken")]
        public string RefreshApiAuthToken { get; set; }

        /// <summary>
        /// Gets or sets the validate.
        /// </summary>
        /// <value>The validate.</value>
        [JsonProperty(PropertyName = "validate")]
        public string Validate { get; set; }

        /// <summary>
        /// Gets or sets the activation code.
        /// </summary>
        /// <value>The activation code.</value>
        [JsonProperty(PropertyName = "activationCode")]
        public string ActivationCode { get; set; }

        /// <summary>
        /// Gets or sets the public auth key which is used for the 
        /// signature validation.
        /// </summary>
        /// <value>The public auth key.</value>
        [JsonProperty(PropertyName = "publicAuthKey")]
        public string PublicAuthKey { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerEnvironmentData"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="url">URL.</param>
        /// <param name="secureUrl">Secure URL.</param>
        /// <param name="publicToken">Public token.</param>
        /// <param name="refreshApiUrl">Refresh API URL.</param>
        /// <param name="refreshApiAuthToken">Refresh API auth token.</param>
        /// <param name="validate">Validate.</param>
        /// <param name="activationCode">Activation code.</param>
        /// <param name="publicAuthKey">Public auth key.</param>
        public ServerEnvironmentData(string name, string url, string secureUrl, string publicToken, string refreshApiUrl, string refreshApiAuthToken, string validate, string activationCode, string publicAuthKey)
        {
            // This is the only constructor, so Json.NET deserializes through it, matching
            // parameters to JSON property names without regard to case. For example, secureUrl
            // binds to "secureurl" and publicToken to "publicToken". Renaming a parameter away
            // from its JSON name leaves that value null, and an absent JSON property also arrives
            // as null. Callers that pass nine positional strings, as EtpData does, depend on this
            // exact order.
            Name = name;
            Url = url;
            SecureUrl = secureUrl;
            PublicToken = publicToken;
            RefreshApiUrl = refreshApiUrl;
            RefreshApiAuthToken = refreshApiAuthToken;
            Validate = validate;
            ActivationCode = activationCode;
            PublicAuthKey = publicAuthKey;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ServerEnvironmentData"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.ServerEnvironmentData"/>.</returns>
        public override string ToString()
        {
            // Single-line JSON with all nine values, keyed by the JsonProperty names.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }

    /// <summary>
    /// BLE session confirmation.
    /// </summary>
    public class BleSessionConfirmation
    {
        /// <summary>
        /// Gets the Payload passed to the app for PRP popup.
        /// </summary>
        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.BleSessionConfirmation"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="PatientApp.Data.BleSessionConfirmation"/>.</returns>
        public override string ToString()
        {
            // The payload is written as a JSON string, so quotes or nested JSON inside it appear
            // escaped.
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }
}
