/*
 * End-to-end tests that run the phone host and the local cloud as child processes and check what
 * passes between them. Each test starts either a fresh phone, which learns its id from the cloud's
 * registration line, or a copy of the once-paired phone already on Home. It then drives the back
 * end over HTTP, taps or types on the host, and waits for text that the host or the cloud prints.
 * Each wait moves its own cursor forward, so the expected lines must appear in the order the test
 * waits for them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Tests.Jobs.Harness;
using static Tests.Jobs.Harness.BackEnd;
using Xunit;

namespace Tests.Jobs.Cloud
{
    /// <summary>
    /// What the cloud sends the app and the app sends the cloud, run through stubs/AndroidHost against
    /// stubs/Cloud, on a fresh phone or on a copy of <see cref="PairedPhone"/>; the cloud's back end is driven over
    /// its HTTP endpoints as stubs/Cloud/FORMATS.md gives them.
    /// </summary>
    public class CloudJobTests
    {
        [Fact]
        public void EventsKeptWhileOfflineAreSentSignedWhenBackOnline()
        {
            using var phone = PairedPhone.Home();
            // With wifi off, the manual transmission cannot reach the hub, so its events stay as
            // files in the phone folder's outgoing directory.
            phone.Do("wifi off");
            phone.Do("tap Home_SendTransmisionButton");
            phone.Do("tap ManualTransmission_SendButton");
            // Allows up to 120 seconds for the app to show the offline message.
            phone.WaitFor("Connect to the internet to continue.", 120);
            var queued = Directory.GetFiles(Path.Combine(phone.Folder, "data", "data", "com.cytebex.crm.ngq.patient", "files", "ToSendToIoTHub"));
            Assert.NotEmpty(queued);
            // No queued file holds an encodedContent field yet, and the cloud has received no
            // workflow status.
            Assert.DoesNotContain(queued, file => File.ReadAllText(file).Contains("encodedContent"));
            Assert.DoesNotContain("hub: workflowStatus", phone.CloudPrinted());
            phone.Do("wifi on");
            // Once wifi returns, the cloud must report the status from this phone's id with a
            // valid signature.
            phone.WaitForCloud("hub: workflowStatus from " + phone.AzureId() + ", signature valid, Success");
        }

        [Fact]
        public void ProfilesAndScriptsAfterSetupAreTakenReceiptedAndShownOnHome()
        {
            using var phone = PairedPhone.Home();
            string azureId = phone.AzureId();
            // The returned text runs from the previous match through the help label's line, so the
            // send button must appear within that span.
            Assert.Contains("#Home_SendTransmisionButton", phone.WaitFor("#Home_HelpAndSupportLabel"));
            // The profiles of setup again, with the patient's own transmissions (profile 260) turned off.
            Post($"/devices/{azureId}/send/profileUpdate", "{\"260\":{\"workflowState\":false}}");
            Receipted();
            phone.WaitFor("== HomePage");
            Assert.DoesNotContain("#Home_SendTransmisionButton", phone.WaitFor("#Home_HelpAndSupportLabel"));
            // A reminder delay of zero, with the follow-up due later today, is taken and receipted too.
            Post($"/devices/{azureId}/send/profileUpdate", $$"""{"100": {"complianceNotificationDelay": 0}, "200": {"eventTime": {"eventType": "PERIODIC", "eventSchedule": {"periodic": {"eventTime": {{DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds()}}, "eventInterval": 1440} } } } }""");
            Receipted();
            Post($"/devices/{azureId}/send/scriptUpdate");
            phone.WaitForCloud($"hub: staticScriptReceipt from {azureId}, signature valid, Success");

            void Receipted()
            {
                // Five waits in a row, each past the last match, so five separate receipt lines
                // are needed.
                for (int i = 0; i < 5; i++)
                {
                    phone.WaitForCloud($"hub: profileReceipt from {azureId}, signature valid, Success");
                }
            }
        }

        [Fact]
        public void AHistorySyncIsListedInHistory()
        {
            using var phone = PairedPhone.Home();
            SendToDevice(phone.AzureId(), "historySync", "[{\"id\":\"restored-1\",\"timestamp\":\"2025-03-04T09:30:00+00:00\",\"profileId\":200,\"isSynchedWithAzure\":true,\"status\":\"Successful\"}]");
            // The cloud's DELETE request line is taken as the sign that the phone handled the
            // message.
            phone.WaitForCloud("Request finished HTTP/1.1 DELETE");
            phone.Do("tap Home_HistoryButton");
            phone.WaitFor("March 4, 2025");
            phone.WaitFor("Scheduled transmission  #History_Text1");
        }

        [Fact]
        public void RefreshedCredentialsAreReceiptedAndTheNextSessionBondsAgain()
        {
            using var phone = PairedPhone.Home();
            string azureId = phone.AzureId();
            Post($"/devices/{azureId}/send/patientAppIdentityRecordRefresh");
            phone.WaitForCloud($"hub: patientAppIdentityRecordRefreshReceipt from {azureId}, signature valid, Success");
            Post($"/devices/{azureId}/send/relationshipRefresh");
            phone.WaitForCloud($"hub: relationshipRefreshReceipt from {azureId}, signature valid, Success");
            phone.Do("tap Home_SendTransmisionButton");
            phone.Do("tap ManualTransmission_SendButton");
            // After both refreshes, the next transmission must report RelationshipRefreshSuccess,
            // and up to 120 seconds are allowed for it and for the completion label.
            phone.WaitForCloud($"hub: imdBondingStatus from {azureId}, signature valid, RelationshipRefreshSuccess", 120);
            phone.WaitFor("Transmission complete  #Transmitting_PrimaryLabel", 120);
        }

        [Fact]
        public void APushFromTheCloudIsShownAsANotification()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            // Waits for the push template to be registered before the push is posted to the
            // phone's tag.
            phone.WaitForCloud("registered template patientapp");
            Post($"/notificationhub/patientapp/messages?tag={azureId}", "{\"title\":\"Check-in\",\"body\":\"Please open the app\",\"payload\":\"\",\"silent\":\"false\"}");
            phone.WaitFor("[notification 0] Check-in: Please open the app");
        }

        [Fact]
        public void TheTwinAndAGlobalUpdateChangeTheRemoteConfiguration()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            SendToDevice(azureId, "globalUpdate", "{\"techSupportContact\":\"+1 555 0123\"}");
            // The support contact is set first, and then the twin patch blocks the app, so the
            // compatibility page must show that contact.
            Send(HttpMethod.Patch, $"/twins/{azureId}", "{\"properties\":{\"desired\":{\"compatibility\":{\"state\":\"block\",\"interval\":0,\"title\":\"Unsupported\",\"description\":\"No longer supported\"}}}}");
            phone.WaitFor("== CompatibilityPage");
            phone.WaitFor("+1 555 0123");
        }

        [Fact]
        public void ACompatibilityNoticeIsNotifiedAndShown()
        {
            using var phone = new PhoneSession();
            SendToDevice(Registered(phone), "compatibility", "{\"state\":\"warn\",\"interval\":7,\"title\":\"Update available\",\"description\":\"Please update the app\"}");
            phone.WaitFor("[notification 2501]");
            phone.WaitFor("Please update the app");
        }

        [Fact]
        public void UpdatedTermsAreToBeAcceptedAgain()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
            // After the terms are accepted, a content update for the en-US terms must bring the
            // terms page back.
            SendToDevice(azureId, "contentUpdate", "{\"locale\":\"en-US\",\"contentType\":\"tnc\"}");
            phone.WaitFor("== TermsPage");
        }

        [Fact]
        public void AClosedCompatibilityWarningIsRemindedAfterItsInterval()
        {
            using var phone = new PhoneSession();
            // With an interval of zero, closing the warning page is expected to lead to a reminder
            // notification without a long wait.
            SendToDevice(Registered(phone), "compatibility", "{\"state\":\"warn\",\"interval\":0,\"title\":\"Update available\",\"description\":\"Please update the app\"}");
            phone.WaitFor("== CompatibilityPage");
            phone.Do("tap Compatibility_CloseButton");
            phone.WaitFor("[notification 258]");
        }

        [Fact]
        public void APushForLogsSendsTheLogsToTheTelemetryEndpoint()
        {
            using var phone = new PhoneSession();
            string azureId = Registered(phone);
            phone.WaitForCloud("registered template patientapp");
            // Log files of one second each, so that those written so far are no longer being written.
            SendToDevice(azureId, "globalUpdate", "{\"azureConfig\":{\"insightsFileDuration\":1}}");
            // The logs-only push payload: the lowercase hex SHA-1 of the UTF-8 bytes of the phone
            // id with its characters reversed.
            string logsOnly = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(new string(azureId.Reverse().ToArray())))).ToLowerInvariant();
            // Posts the push again every two seconds until the cloud prints a telemetry line. It
            // fails after 15 tries, about 30 seconds, in case early pushes find no finished log
            // file.
            for (int i = 0; !phone.CloudPrinted().Contains("telemetry: "); i++)
            {
                Assert.True(i < 15, "no logs reached the telemetry endpoint");
                Post($"/notificationhub/patientapp/messages?tag={azureId}", $"{{\"payload\":\"{logsOnly}\",\"silent\":\"true\"}}");
                Thread.Sleep(2000);
            }
        }

        [Fact]
        public void TheEncryptionKeysLoggedAtPairingReachTheTelemetryEndpoint()
        {
            string telemetry = Path.Combine(PhoneSession.Root, "stubs", "Cloud", "state", "telemetry.jsonl");
            string paired = PairedPhone.Folder;
            // Counts the lines already in the cloud's telemetry file, so the check below reads
            // only the lines this test adds.
            int before = File.Exists(telemetry) ? File.ReadLines(telemetry).Count() : 0;
            using var phone = new PhoneSession(paired);
            string azureId = phone.AzureId();
            // Log files of one second each and no pause between uploads: the next start sends the logs left.
            SendToDevice(azureId, "globalUpdate", "{\"azureConfig\":{\"insightsFileDuration\":1,\"logUploadBlankingPeriod\":0}}");
            // Waits for the phone to handle the settings message before the app is stopped and
            // started again.
            phone.WaitForCloud("DELETE ");
            phone.Stop();
            phone.Start();
            phone.WaitForCloud("telemetry: ");
            // The keys are the line's values (the message), not left out ("n/a").
            Assert.Contains(File.ReadLines(telemetry).Skip(before), item => item.Contains(azureId) && item.Contains("\"m\":\"Encryption\"") && !item.Contains("\"message\":\"n/a\""));
        }

        #region helpers

        /// <summary>The phone's id, once the registration function has recorded it.</summary>
        private static string Registered(PhoneSession phone)
        {
            var line = phone.WaitForCloud("register: ");
            // The text after the last "register: " marker, which is 10 characters long, up to the
            // next space; for a line ending "register: abc 12" the id is abc.
            return line.Substring(line.LastIndexOf("register: ", StringComparison.Ordinal) + 10).Split(' ')[0];
        }

        #endregion
    }
}
