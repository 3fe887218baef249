/*
 * Makes the HTTP calls that do not go through the IoT Hub: posting the phone profile to the
 * registration URL and downloading a strings file into local storage. Both use a 20-second
 * timeout, and failures give null or false instead of an exception.
 */
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Web;
using Newtonsoft.Json;
using PatientApp.Data;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PatientApp.Cloud
{
    public partial class CloudUtil
    {
        /// <summary>
        /// Send Phone data to Azure
        /// </summary>

        public async Task<PhoneProfileResponse> SendPhoneProfile(IPhoneData phoneData)
        {
            // Yields null when the registration URL is null, or when the request fails or throws.
            return await ExecuteAsync<PhoneProfileResponse>(azureRegistrationUrl, phoneData);
        }

        /// <summary>
        /// Download strings file and save it to localstorage
        /// </summary>
        /// <param name="stringsUrl">Url to download strings file from</param>
        public async Task<bool> DownloadStrings(string stringsUrl)
        {
            // Saves the body under Resources, named by the last segment of the URL and replacing
            // an earlier copy, so .../en/strings.json becomes strings.json. The result reflects
            // whether the HTTP response succeeded.
            WebResponse<HttpContent> stringsWebResponse = null;
            bool responseSuccessful = false;
            try
            {
                Cytebex.Services.Platform.Logging.Log.Debug(LogEnum.Cloud_StringsDownloadAttempt, null, nameof(DownloadStrings), null, 0, stringsUrl);
                stringsWebResponse = await ServiceUtil.Get<IWeb>().ExecuteAsync<HttpContent>
                             (HttpMethod.Get, new Uri(stringsUrl), CancellationToken.None, TimeSpan.FromSeconds(20), null, null, 3);
                responseSuccessful = stringsWebResponse?.IsSuccessful() ?? false;
                if (responseSuccessful)
                {
                    var fileSystem = ServiceUtil.Get<Cytebex.Services.Platform.File.IFileSystem>();
                    var data = await stringsWebResponse.ResponseObject?.ReadAsByteArrayAsync();
                    string fileName = Path.GetFileName(stringsUrl);
                    fileSystem.LocalStorage.CreateFolder("Resources", Cytebex.Services.Platform.File.CollisionOption.OpenIfExists)
                        .CreateFile(fileName, Cytebex.Services.Platform.File.CollisionOption.ReplaceExisting)
                        .WriteAllBytes(data);
                }
                else
                    Cytebex.Services.Platform.Logging.Log.Error(LogEnum.Cloud_StringsFailure, null, nameof(DownloadStrings), null, 0, stringsWebResponse?.ResponseStatus);
            }

            catch (Exception e)
            {
                Cytebex.Services.Platform.Logging.Log.Error(LogEnum.Cloud_StringsException, e);
            }
            return responseSuccessful;

        }

        private async Task<T> ExecuteAsync<T>
            (string url, object postData) where T : class
        {
            // A null URL returns null before any request is built.
            if (url == null)
                return null;

            try
            {
                var web = ServiceUtil.Get<IWeb>();
                string azureId = Repository.Get<IAzureDAO>().AzureData.AzureId;
                var request = new[] { new System.Collections.Generic.KeyValuePair<string, string>("azureId", azureId) };
                // The current AzureId is added as the azureId query parameter, and it may be null
                // before the first registration.
                url = web.BuildUrl(url, request);
                // Null properties are left out of the JSON body.
                var content = new StringContent(JsonConvert.SerializeObject(postData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                NameValueCollection headers = new NameValueCollection();
                // Sends the function key from configuration and the application package name as
                // headers.
                headers.Add("x-functions-key", ServiceUtil.Get<Cytebex.Config.IConfigurationManager>().GetConfigurations().RegisterFunctionKey);
                headers.Add("packageId", Repository.Get<Cytebex.Services.Platform.Configuration.IConfiguration>().ApplicationPackageName);


                WebResponse<T> response = await ServiceUtil.Get<IWeb>().ExecuteAsync<T>
                    (HttpMethod.Post, new Uri(url), CancellationToken.None, TimeSpan.FromSeconds(20), headers, (HttpContent)content, 3);

                // Only a successful response returns its body. Failures and exceptions yield null.
                if (response?.IsSuccessful() == true)
                    return response.ResponseObject;
            }
            catch (Exception e)
            {
                Cytebex.Services.Platform.Logging.Log.Error(LogEnum.Cloud_RequestException, e);
            }
            return null;
        }
    }
}
