// Job-test harness: a phone folder that went through setup and pairing once per test run, for the
// tests that start from Home (a copy of it, started: PairedPhone.Home()).
using System;
using System.IO;

namespace Tests.Jobs.Harness
{
    /// <summary>
    /// The phone after setup: patient identified, code entered, paired with the implant stand-in (the
    /// profiles and scripts arrived from the cloud), Done tapped and Home shown, the app then quit. The
    /// cloud's and the implant's state (stubs/*/state) keep this phone and its bond between sessions.
    /// </summary>
    public static class PairedPhone
    {
        private static readonly Lazy<(string Folder, string Printed)> prepared = new Lazy<(string, string)>(Prepare);

        /// <summary>The paired phone's folder; do not change it, start a copy.</summary>
        public static string Folder => prepared.Value.Folder;

        /// <summary>What the host printed while the phone was set up and paired.</summary>
        public static string Printed => prepared.Value.Printed;

        /// <summary>A copy of the paired phone, started and on Home.</summary>
        public static PhoneSession Home()
        {
            var phone = new PhoneSession(Folder);
            phone.WaitFor("== HomePage");
            return phone;
        }

        private static (string, string) Prepare()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToPairDevice(phone);
            SetupSteps.Pair(phone);
            phone.Stop();

            var folder = Path.Combine(Path.GetTempPath(), "paired-phone-" + Guid.NewGuid().ToString("N"));
            PhoneSession.Copy(phone.Folder, folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);
            return (folder, phone.Printed());
        }
    }
}
