using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Tests.Jobs.Harness;
using Xunit;

namespace Tests.Jobs.Cloud
{
    /// <summary>
    /// What the cloud sends the app and the app sends the cloud (J38-J49), run through stubs/AndroidHost against
    /// stubs/Cloud; the cloud's back end is driven over its HTTP endpoints as stubs/Cloud/FORMATS.md gives them.
    /// </summary>
    public class CloudJobTests
    {
        private static readonly HttpClient backEnd = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080") };

        [Fact]
        public void J41_APushFromTheCloudIsShownAsANotification()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            phone.WaitForCloud("registered template patientapp");
            Post($"/notificationhub/patientapp/messages?tag={azureId}", "{\"title\":\"Check-in\",\"body\":\"Please open the app\",\"payload\":\"\",\"silent\":\"false\"}");
            phone.WaitFor("[notification 0] Check-in: Please open the app");
        }

        [Fact]
        public void J42_TheTwinAndAGlobalUpdateChangeTheRemoteConfiguration()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            SendToDevice(azureId, "globalUpdate", "{\"techSupportContact\":\"+1 555 0123\"}");
            Send(HttpMethod.Patch, $"/twins/{azureId}", "{\"properties\":{\"desired\":{\"compatibility\":{\"state\":\"block\",\"interval\":0,\"title\":\"Unsupported\",\"description\":\"No longer supported\"}}}}");
            phone.WaitFor("== CompatibilityPage");
            phone.WaitFor("+1 555 0123");
        }

        [Fact]
        public void J43_ACompatibilityNoticeIsNotifiedAndShown()
        {
            using var phone = new PhoneSession();
            SendToDevice(Registered(phone), "compatibility", "{\"state\":\"warn\",\"interval\":7,\"title\":\"Update available\",\"description\":\"Please update the app\"}");
            phone.WaitFor("[notification 2501]");
            phone.WaitFor("Please update the app");
        }

        [Fact]
        public void J44_UpdatedTermsAreToBeAcceptedAgain()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
            SendToDevice(azureId, "contentUpdate", "{\"locale\":\"en-US\",\"contentType\":\"tnc\"}");
            phone.WaitFor("== TermsPage");
        }

        [Fact]
        public void J48_AClosedCompatibilityWarningIsRemindedAfterItsInterval()
        {
            using var phone = new PhoneSession();
            SendToDevice(Registered(phone), "compatibility", "{\"state\":\"warn\",\"interval\":0,\"title\":\"Update available\",\"description\":\"Please update the app\"}");
            phone.WaitFor("== CompatibilityPage");
            phone.Do("tap Compatibility_CloseButton");
            phone.WaitFor("[notification 258]");
        }

        [Fact]
        public void J49_APushForLogsSendsTheLogsToTheTelemetryEndpoint()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            phone.WaitForCloud("registered template patientapp");
            // Log files of one second each, so that those written so far are no longer being written.
            SendToDevice(azureId, "globalUpdate", "{\"azureConfig\":{\"insightsFileDuration\":1}}");
            string logsOnly = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(new string(azureId.Reverse().ToArray())))).ToLowerInvariant();
            for (int i = 0; !phone.CloudPrinted().Contains("telemetry: "); i++)
            {
                Assert.True(i < 15, "no logs reached the telemetry endpoint");
                Post($"/notificationhub/patientapp/messages?tag={azureId}", $"{{\"payload\":\"{logsOnly}\",\"silent\":\"true\"}}");
                Thread.Sleep(2000);
            }
        }

        #region helpers

        /// <summary>The phone's id, once the registration function has recorded it.</summary>
        private static string Registered(PhoneSession phone)
        {
            var line = phone.WaitForCloud("register: ");
            return line.Substring(line.LastIndexOf("register: ", StringComparison.Ordinal) + 10).Split(' ')[0];
        }

        /// <summary>A cloud-to-device message from the back end, with its type property.</summary>
        private static void SendToDevice(string azureId, string type, string json) => Post($"/devices/{azureId}/messages/deviceBound?type={type}", json);

        private static void Post(string path, string json) => Send(HttpMethod.Post, path, json);

        private static void Send(HttpMethod method, string path, string json) =>
            backEnd.Send(new HttpRequestMessage(method, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") }).EnsureSuccessStatusCode();

        #endregion
    }
}
