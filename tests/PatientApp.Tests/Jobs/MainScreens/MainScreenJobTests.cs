/*
 * Drives a paired phone's Home screen and the screens reached from it through the host's text
 * commands. Each test checks what the host prints and what the cloud logs. Every test opens a
 * session with PairedPhone.Home(), and the session is disposed by using when the test ends. Do and
 * Send give commands, WaitFor and WaitForCloud hold the test until text appears, and Post or
 * SendToDevice push back-end messages. The steps must run in order, because each wait both checks
 * a state and keeps the next command from arriving too early.
 */
using Tests.Jobs.Harness;
using static Tests.Jobs.Harness.BackEnd;
using Xunit;

namespace Tests.Jobs.MainScreens
{
    /// <summary>
    /// The main screens of a paired phone, run through stubs/AndroidHost against stubs/Cloud with
    /// stubs/Implant in range, each on a copy of <see cref="PairedPhone"/>.
    /// </summary>
    public class MainScreenJobTests
    {
        [Fact]
        public void ADeviceCheckDueAndNotDoneIsRunByConnectNow()
        {
            using var phone = PairedPhone.Home();
            // The clinic makes the scheduled follow-up due at once; in the foreground nothing runs it.
            Post($"/devices/{phone.AzureId()}/send/profileUpdate", "{\"200\":{\"eventTime\":{\"eventType\":\"ONESHOT\"}}}");
            // Screen lines are printed as "text  #ElementId", so this matches the message in that
            // element. Waiting for the failed-check text first shows that the due check has not
            // been run before Try again is tapped.
            phone.WaitFor("Device check not completed  #Home_PrimaryMessageText");
            phone.Do("tap Home_TryAgainButton");
            phone.WaitFor("Connecting to your heart device  #Home_PrimaryMessageText");
            // The full check goes through the stub implant and the cloud, so it gets 120 seconds
            // instead of the default wait.
            phone.WaitFor("Device check successful  #Home_PrimaryMessageText", 120);
        }

        [Fact]
        public void AManualTransmissionIsSentAcknowledgedAndListedInHistory()
        {
            using var phone = PairedPhone.Home();
            phone.Do("tap Home_HistoryButton");
            // History must be empty before the send, so that the entry checked at the end can only
            // come from this transmission.
            phone.WaitFor("#HistoryNone_Text");
            phone.Do("back");
            phone.Do("tap Home_SendTransmisionButton");
            phone.Do("tap ManualTransmission_SendButton");
            phone.WaitFor("Searching for your heart device  #Transmitting_StatusLabel");
            phone.WaitFor("Transmission complete  #Transmitting_PrimaryLabel", 120);
            // These three cloud lines are awaited in the order they must occur: the transmission,
            // then the receipt, then its acknowledgement.
            phone.WaitForCloud("hub: historyTransmission");
            phone.WaitForCloud("receipt sent");
            phone.WaitForCloud("hub: sessionRecordReceiptAck");
            phone.Do("tap Transmitting_FinishButton");
            phone.WaitFor("== HomePage");
            phone.Do("tap Home_HistoryButton");
            phone.WaitFor("Transmission you sent  #History_Text1");
        }

        [Fact]
        public void WithTheImplantAwayATransmissionFailsAndTryAgainSendsItOnceItIsNear()
        {
            using var phone = PairedPhone.Home();
            // The implant is moved out of range before the send, so the first attempt can only
            // fail and show Try again.
            phone.Do("implant away");
            phone.Do("tap Home_SendTransmisionButton");
            phone.Do("tap ManualTransmission_SendButton");
            phone.WaitFor("[Try again]  #Transmitting_TryAgainButton", 120);
            // The implant must be back in range before Try again is tapped, or the retry would
            // fail as well.
            phone.Do("implant near");
            phone.Do("tap Transmitting_TryAgainButton");
            phone.WaitFor("Transmission complete  #Transmitting_PrimaryLabel", 120);
            phone.WaitForCloud("receipt sent");
            phone.WaitForCloud("hub: sessionRecordReceiptAck");
        }

        [Fact]
        public void MyDeviceShowsTheBatteryAndTheDeviceOfTheSystemProfile()
        {
            using var phone = PairedPhone.Home();
            phone.Do("tap Home_MyDeviceButton");
            phone.WaitFor("Good  #MyHeartDevice_BatteryStatusLabel");
            phone.WaitFor("Test Monitor  #MyHeartDevice_DeviceNameValueLabel");
            phone.WaitFor("0106070001  #MyHeartDevice_ModelNameValueLabel");
        }

        [Fact]
        public void HelpCallsTheClinicAndSupportAndOpensTheFaqDemoAndTerms()
        {
            using var phone = PairedPhone.Home();
            phone.Do("tap Home_HelpAndSupportButton");
            phone.WaitFor("Local Test Clinic  #HelpLabel_ClinicName");
            phone.Do("tap HelpLabel_ClinicPhoneNumber");
            phone.WaitFor("[opens android.intent.action.VIEW tel:15555550100]");
            phone.Do("tap HelpLabel_SupportPhoneNumber");
            phone.WaitFor("[opens android.intent.action.VIEW tel:+1-201-555-0199]");
            // Each pair holds a link element and the opening words of the page it should show. The
            // check is on content, not just on a page change.
            foreach (var (link, text) in new[] { ("Link_FaqText", "Frequently asked questions No"), ("Link_TutorialText", "Demo Keep"), ("Link_EulaText", "Terms and conditions These") })
            {
                phone.Do("tap " + link);
                phone.WaitFor(text);
                phone.Do("back");
                // Each pass goes back to HelpPage, so the next link is tapped from the help
                // screen.
                phone.WaitFor("== HelpPage");
            }
        }

        [Fact]
        public void ThePatientNotifierAsksToCallTheClinicAndItsAcknowledgementIsRecorded()
        {
            using var phone = PairedPhone.Home();
            phone.Do("implant alert 80");
            phone.WaitFor("== PatientNotifierPage", 120);
            phone.Do("tap PatientNotifier_CallNowButton");
            phone.WaitFor("[opens android.intent.action.VIEW tel:15555550100]");
            // Acknowledging the notifier is what makes the cloud receive the alert transmission
            // and History list it.
            phone.Do("tap PatientNotifier_OkButton");
            phone.WaitForCloud("hub: historyTransmission");
            phone.Do("tap Home_HistoryButton");
            phone.WaitFor("Alert transmission  #History_Text1");
        }

        [Fact]
        public void ABlockingNoticeCannotBeClosedAndStaysOverARestart()
        {
            using var phone = PairedPhone.Home();
            string azureId = phone.AzureId();
            // A block notice with interval 0 is sent straight to the device through the back end.
            SendToDevice(azureId, "compatibility", "{\"state\":\"block\",\"interval\":0,\"title\":\"Service required\",\"description\":\"No longer supported\"}");
            // WaitFor returns the printed screen, so the assertion checks that the notice has no
            // close button.
            Assert.DoesNotContain("#Compatibility_CloseButton", phone.WaitFor("#AssistView_NumberLabel"));
            phone.Do("tap AssistView_NumberLabel");
            phone.WaitFor("[opens android.intent.action.VIEW tel:+1-201-555-0199]");
            phone.Do("back");
            phone.Stop();
            phone.Start();
            // After the restart the block must still be shown without a close button, so it has to
            // be kept across runs.
            Assert.DoesNotContain("#Compatibility_CloseButton", phone.WaitFor("#AssistView_NumberLabel"));
            // Only the later warn notice brings the close button back, and closing it returns to
            // Home.
            SendToDevice(azureId, "compatibility", "{\"state\":\"warn\",\"interval\":7,\"title\":\"Update available\",\"description\":\"Please update\"}");
            phone.Do("tap Compatibility_CloseButton");
            phone.WaitFor("== HomePage");
        }

        [Fact]
        public void TheBannerShowsTheMostImportantWarning()
        {
            using var phone = PairedPhone.Home();
            phone.Do("bluetooth off");
            phone.WaitFor("Turn on Bluetooth so the app can reach your heart device.  #Banner_MainText");
            phone.Do("wifi off");
            // With Bluetooth and Wi-Fi both off, the internet warning replaces the Bluetooth one.
            // Turning Wi-Fi back on brings the Bluetooth text back, so only one warning is shown
            // at a time.
            phone.WaitFor("Connect to the internet so your data can be sent.  #Banner_MainText");
            phone.Do("wifi on");
            phone.WaitFor("Turn on Bluetooth so the app can reach your heart device.  #Banner_MainText");
        }
    }
}
