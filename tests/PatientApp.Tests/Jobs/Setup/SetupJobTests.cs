/*
 * Walks fresh installs through registration, patient identification, code entry and pairing with
 * SetupSteps. The last two tests read PairedPhone.Printed, which holds the host output from when
 * the shared paired phone was made, instead of pairing again. A session is stopped and started
 * again where a test checks what survives a restart.
 */
using System.Text.RegularExpressions;
using Tests.Jobs.Harness;
using Xunit;

namespace Tests.Jobs.Setup
{
    /// <summary>Registration and setup, from the program's start, through stubs/AndroidHost against stubs/Cloud and stubs/Implant.</summary>
    public class SetupJobTests
    {
        [Fact]
        public void ThePhoneRegistersOnceAndTakesTheRemoteConfiguration()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToPatientInfo(phone);
            var screen = phone.WaitFor("#PatientInfo_AppId");
            // the technical support number comes only from the registration's remoteConfigData
            Assert.Contains("+1-201-555-0199", screen);

            phone.Stop();
            phone.Start();
            phone.WaitFor("== GettingStartedPage");
            SetupSteps.ToPatientInfoFromGettingStarted(phone);
            // The same AppId before and after the restart shows that the phone registered only
            // once.
            Assert.Equal(AppId(screen), AppId(phone.WaitFor("#PatientInfo_AppId")));
        }

        [Fact]
        public void ThePatientIsIdentifiedOnlyAsTheRecordsHoldThem()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToPatientInfo(phone);
            // A date of birth one day off the patient record must be refused before the correct
            // one is accepted.
            SetupSteps.Identify(phone, "1950-04-13");
            phone.WaitFor("#PatientInfo_IncorrectDobORSerial");
            SetupSteps.Identify(phone);
            phone.WaitFor("== DeliveryMethodPage");
        }

        [Fact]
        public void TheCodeGoesToTheContactChosen()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToCodeEntry(phone);
            Assert.Contains("patient1001@example.org", phone.WaitFor("#CodeEntry_DeliveryMessageLabel"));
            // The outbox's last line must name the chosen address and its contact type.
            Assert.Contains("to patient1001@example.org (Email)", SetupSteps.LastLineSent());
        }

        [Fact]
        public void OnlyTheCodeSentLeadsToPairing()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToCodeEntry(phone);
            var code = SetupSteps.LastCodeSent();
            // Only the first digit of the real code is changed, wrapping at 10. For example,
            // 482913 becomes 582913 and 982913 becomes 082913. The wrong code keeps the same
            // length and differs from the real one.
            phone.Do("type CodeEntry_ActivationCodeTextField " + (char)('0' + (code[0] - '0' + 1) % 10) + code.Substring(1));
            phone.WaitFor("#CodeEntry_Error");
            phone.Do("type CodeEntry_ActivationCodeTextField " + code);
            phone.WaitFor("== PairDevicePage");
        }

        [Fact]
        public void PairingShowsThePasskeyAndEndsInTheProfilesAndScriptsArriving()
        {
            var printed = PairedPhone.Printed;
            // If the marker is missing, IndexOf gives -1 and Substring throws, which fails the
            // test.
            var pairing = printed.Substring(printed.IndexOf("== PairDevicePage"));
            // A six-digit passkey must appear as the nav bar title somewhere between the pair
            // screen and the setup-complete screen.
            Assert.Matches(@"\d{6}  #NavBar_Title", pairing.Substring(0, pairing.IndexOf("== SetupCompletePage")));

            // the patient-initiated follow-up profile is among those stored
            using var phone = PairedPhone.Home();
            phone.WaitFor("#Home_SendTransmisionButton");
        }

        [Fact]
        public void DoneLeadsHomeAndTheAppStartsThereFromThenOn()
        {
            var printed = PairedPhone.Printed;
            Assert.Contains("== HomePage", printed.Substring(printed.IndexOf("== SetupCompletePage")));

            // The test passes when PairedPhone.Home() returns without failing.
            using var phone = PairedPhone.Home();
        }

        /// <summary>
        /// Captures the run of non-space characters printed just before "  #PatientInfo_AppId".
        /// </summary>
        private static string AppId(string screen) => Regex.Match(screen, @"(\S+)  #PatientInfo_AppId").Groups[1].Value;
    }
}
