/*
 * Checks the app's first screens and its background behaviour on the host. These include the terms
 * and the Set up now gate, the monitoring notification, restarts with a broadcast or a new
 * version, and what the phone reports to the cloud. Fresh tests begin with new PhoneSession(),
 * while those needing a paired phone use PairedPhone.Home() or a session over PairedPhone.Folder.
 * Stop followed by Start is the restart used throughout, and Start can take a broadcast name and a
 * version.
 */
using System;
using System.IO;
using System.Net.Http;
using Tests.Jobs.Harness;
using Xunit;

namespace Tests.Jobs.Start
{
    /// <summary>The program's start and the first setup screens, run through stubs/AndroidHost against stubs/Cloud.</summary>
    public class StartJobTests
    {
        [Fact]
        public void FreshInstallShowsTermsOverGettingStarted()
        {
            using var phone = new PhoneSession();
            phone.WaitFor("== TermsPage");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
        }

        [Fact]
        public void MonitoringRunsAsAForegroundServiceWhileTheAppIsAway()
        {
            using var phone = PairedPhone.Home();
            phone.Do("background");
            phone.WaitFor("[notification 10000] Monitoring your heart device");
            phone.Do("foreground");
            phone.WaitFor("[notification 10000 removed]");
        }

        [Fact]
        public void LeavingDuringATransmissionAsksToKeepTheAppOpenAndTheTransitionsAreReported()
        {
            // This session is built on PairedPhone.Folder itself, not through PairedPhone.Home().
            using var phone = new PhoneSession(PairedPhone.Folder);
            phone.Do("tap Home_SendTransmisionButton");
            phone.Do("tap ManualTransmission_SendButton");
            phone.WaitFor("== TransmittingPage");
            phone.Do("background");
            phone.WaitFor("[notification 340] Keep the app open");
            phone.Do("foreground");
            phone.WaitFor("[notification 340 removed]");

            var line = phone.WaitForCloud("hub: systemMonitorData from ");
            // Takes the text after the last "from " up to the first comma. For example, "hub:
            // systemMonitorData from abc, signature valid" gives "abc".
            var azureId = line.Substring(line.LastIndexOf("from ") + 5).Split(',')[0];
            // Reads the device's events from the local cloud stub, blocking on Result until the
            // body arrives.
            var events = new HttpClient().GetStringAsync($"http://127.0.0.1:5080/devices/{azureId}/messages/events").Result;
            // The background timestamps array must hold an entry beginning with 1 rather than
            // being empty.
            Assert.Contains("\"appBackgroundedTimestamps\":[1", events);
        }

        [Fact]
        public void MonitoringComesBackAfterARebootAndAfterAnUpdate()
        {
            using var phone = PairedPhone.Home();
            foreach (var broadcast in new[] { "boot", "update" })
            {
                phone.Stop();
                // Each broadcast restarts the app without a foreground step, so the notification
                // must come back from the broadcast alone.
                phone.Start(broadcast);
                phone.WaitFor("[notification 10000] Monitoring your heart device");
            }
        }

        [Fact]
        public void AfterAnUpdateTheDataIsKeptAndTheUpgradeReportedSuccessful()
        {
            using var phone = PairedPhone.Home();
            string azureId = phone.AzureId();
            BackEnd.SendToDevice(azureId, "historySync", "[{\"id\":\"restored-1\",\"timestamp\":\"2025-03-04T09:30:00+00:00\",\"profileId\":200,\"isSynchedWithAzure\":true,\"status\":\"Successful\"}]");
            // The stop waits for this cloud line, so the history sync is handled before the
            // restart.
            phone.WaitForCloud("Request finished HTTP/1.1 DELETE");
            phone.Stop();
            // The restart is an update to a new version string, and the registration that follows
            // must carry it.
            phone.Start("update", "1.1.0");
            phone.Do("foreground");
            phone.WaitFor("== HomePage");
            // The version must be followed in the same registration by a lastSuccessfulAppUpgrade
            // value beginning with "2", rather than an empty one.
            Assert.Matches("\"appVer\":\"1.1.0\".*\"lastSuccessfulAppUpgrade\":\"2", phone.WaitForCloud($"register: {azureId}"));
            phone.WaitForCloud($"hub: phoneProfileChange from {azureId}, signature valid, AppSwUpgradeSuccess");
            phone.Do("tap Home_HistoryButton");
            // The synced entry's date must still appear in History after the update, so the data
            // was kept.
            phone.WaitFor("March 4, 2025");
        }

        [Fact]
        public void ScreensShowTheWordsOfTheCloudsStrings()
        {
            using var phone = new PhoneSession();
            // The first alert is closed before the terms can be accepted.
            phone.Do("answer OK");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("Getting started  #GettingStarted_Title");
        }

        [Fact]
        public void AProvisionedPhoneReportsItsIdentifierOnceThePhoneStateMayBeRead()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
            var provisioned = Path.Combine(Path.GetTempPath(), "provisioned-" + Guid.NewGuid().ToString("N"));
            var downloads = Directory.CreateDirectory(Path.Combine(provisioned, "storage", "emulated", "0", "Download"));
            // An empty file with this name is placed in the Download folder before the session
            // starts.
            File.WriteAllBytes(Path.Combine(downloads.FullName, "CzYgp99cuXlrdSu0bcIe.png"), new byte[0]);
            using var phone = new PhoneSession(provisioned);
            Directory.Delete(provisioned, true);
            // One profile change is reported before the phone-state permission is asked, and
            // another after it is allowed.
            phone.WaitForCloud("hub: phoneProfileChange from");
            phone.WaitFor("[system dialog] android.permission.READ_PHONE_STATE");
            phone.Do("answer allow");
            phone.WaitForCloud("hub: phoneProfileChange from");
        }

        [Fact]
        public void TermsAreShownAcceptedOnceAndReported()
        {
            using var phone = new PhoneSession();
            phone.Do("answer OK");
            phone.Do("tap TnC_MessageLabel2");
            phone.WaitFor("web http://127.0.0.1:5080/content/en-US/terms.html: Terms and conditions");
            phone.Do("back");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitForCloud("hub: tncAcceptance from");

            phone.Stop();
            phone.Start();
            // WaitFor returns the printed screen, which must not contain the terms page after the
            // restart.
            Assert.DoesNotContain("TermsPage", phone.WaitFor("== GettingStartedPage"));
        }

        [Fact]
        public void ViewDemoShowsTheDemoPage()
        {
            using var phone = new PhoneSession();
            phone.Do("answer OK");
            phone.Do("tap TnC_AcceptButton");
            phone.Do("tap GettingStarted_ViewDemoButton");
            phone.WaitFor("web http://127.0.0.1:5080/content/en-US/demo.html: Demo");
        }

        [Fact]
        public void SetUpNowOpensPatientInfoOnceBluetoothIsAllowed()
        {
            using var phone = new PhoneSession();
            phone.Do("answer OK");
            phone.Do("answer allow");
            phone.Do("answer allow");
            // The first two permission answers are allowed and the two that follow are denied.
            phone.Do("answer deny");
            phone.Do("answer deny");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
            // Send returns the host's reply, so the disabled state is checked directly instead of
            // failing inside Do.
            Assert.Equal("the button is disabled", phone.Send("tap GettingStarted_SetupNowButton"));

            // Allowing the two refused permissions is what enables Set up now.
            phone.Do("answer allow");
            phone.Do("answer allow");
            phone.Do("tap GettingStarted_SetupNowButton");
            phone.WaitFor("== PatientInfoPage");
        }
    }
}
