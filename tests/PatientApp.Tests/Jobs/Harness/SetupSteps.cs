// Job-test harness: the setup screens as the user goes through them, for the tests of setup and the
// paired phone that the later screens' tests start from.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests.Jobs.Harness
{
    /// <summary>
    /// From a fresh install to each setup screen, with the patient whose implant the host keeps in radio
    /// range (stubs/Cloud/data: serial 81234567, born 1950-04-12, code sent by e-mail).
    /// </summary>
    public static class SetupSteps
    {
        public const string Serial = "81234567";
        public const string DateOfBirth = "1950-04-12";

        /// <summary>Agrees to the terms, allows what the system asks and taps Set up now.</summary>
        public static void ToPatientInfo(PhoneSession phone)
        {
            phone.WaitFor("== TermsPage");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
            ToPatientInfoFromGettingStarted(phone);
        }

        /// <summary>Taps Set up now, allowing each permission the system asks for and taking each alert's OK meanwhile.</summary>
        public static void ToPatientInfoFromGettingStarted(PhoneSession phone)
        {
            for (var i = 0; phone.Send("tap GettingStarted_SetupNowButton") != "ok"; i++)
            {
                if (i == 120)
                {
                    throw new TimeoutException("Set up now stayed disabled; the host printed:\n" + phone.Printed());
                }
                phone.Send("answer allow");
                phone.Send("answer OK");
                Thread.Sleep(250);
            }
            phone.WaitFor("== PatientInfoPage");
        }

        /// <summary>Enters the date of birth and serial number and taps Next.</summary>
        public static void Identify(PhoneSession phone, string dateOfBirth = DateOfBirth)
        {
            phone.Do("pick PatientInfo_DOBTextField " + dateOfBirth);
            phone.Do("type PatientInfo_SerialNumberTextField " + Serial);
            phone.Do("tap PatientInfo_NextButton");
        }

        /// <summary>Identifies the patient and has the code sent by e-mail.</summary>
        public static void ToCodeEntry(PhoneSession phone)
        {
            ToPatientInfo(phone);
            ToCodeEntryFromPatientInfo(phone);
        }

        /// <summary>On PatientInfo: identifies the patient and has the code sent by e-mail.</summary>
        public static void ToCodeEntryFromPatientInfo(PhoneSession phone)
        {
            Identify(phone);
            phone.WaitFor("== DeliveryMethodPage");
            phone.Do("tap DeliveryMethod_Method1Button");
            phone.WaitFor("== CodeEntryPage");
        }

        /// <summary>Enters the code sent.</summary>
        public static void ToPairDevice(PhoneSession phone)
        {
            ToCodeEntry(phone);
            EnterCode(phone);
        }

        /// <summary>On CodeEntry: enters the code sent.</summary>
        public static void EnterCode(PhoneSession phone)
        {
            phone.Do("type CodeEntry_ActivationCodeTextField " + LastCodeSent());
            phone.WaitFor("== PairDevicePage");
        }

        /// <summary>Taps Pair now, waits for Setup complete and taps Done to Home.</summary>
        public static void Pair(PhoneSession phone)
        {
            phone.Do("tap PairDevice_PairNowButton");
            phone.WaitFor("== SetupCompletePage", 180);
            phone.Do("tap SetupComplete_DoneButton");
            phone.WaitFor("== HomePage");
        }

        /// <summary>The activation code the cloud last "sent".</summary>
        public static string LastCodeSent() => LastLineSent().Split(' ').Last();

        /// <summary>The cloud's last message with a code (stubs/Cloud/state/outbox.txt).</summary>
        public static string LastLineSent() =>
            File.ReadLines(Path.Combine(PhoneSession.Root, "stubs", "Cloud", "state", "outbox.txt")).Last();
    }
}
