/*
 * Checks how the app reacts to system switches from the host and to its permission and battery
 * dialogs. It does this through the printed screens, the host's notifications and the app's log
 * files. SwitchShowsNotificationAndBannerUntilSwitchedBack runs the shared check for switches
 * whose effect is a numbered notification and a Home banner. WaitForScreen polls the host output
 * until the last printed screen passes a test. WaitForLog polls the log files under the phone
 * folder until one of them holds the entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Tests.Jobs.Harness;
using Xunit;

namespace Tests.Jobs.SystemEvents
{
    /// <summary>
    /// The app's answers to the phone's system events (the host's switches, broadcast as the phone does)
    /// and to its permission and battery dialogs, run through stubs/AndroidHost against stubs/Cloud.
    /// </summary>
    public class SystemEventJobTests
    {
        [Fact]
        public void ALanguageChangeRegistersThePhoneAgainAndDownloadsTheStringsAgain()
        {
            using var phone = PairedPhone.Home();
            phone.Do("locale fr-FR");
            // The cloud must receive the locale written with an underscore, as fr_FR.
            phone.WaitForCloud("\"locale\":\"fr_FR\"");
            phone.WaitForCloud("hub: phoneProfileChange");
            WaitForLog(phone, "\"m\":\"StringsDownloaded\"");
            WaitForLog(phone, "\"m\":\"LanguageChanged\"");
            phone.Do("tap Home_MyDeviceButton");
            phone.WaitFor("Heart device battery  #MyHeartDevice_BatteryHeaderLabel");
            phone.Do("back");
            phone.WaitFor("Your heart device is being monitored.  #Home_SecondaryMessageText");
        }

        /// <summary>
        /// The third argument is the notification id the host prints while the switch is in effect.
        /// </summary>
        [Fact]
        public void BluetoothOffShowsTheNotificationAndBannerUntilItIsOn() => SwitchShowsNotificationAndBannerUntilSwitchedBack("bluetooth off", "bluetooth on", 247);

        [Fact]
        public void LocationSwitchReachesTheReceiverWhichChecksThePermission()
        {
            using var phone = new PhoneSession();
            // The switch is given only after the first screen is printed, so the app is running to
            // receive the broadcast.
            phone.WaitFor("== TermsPage");
            phone.Do("location off");
            // Log entries are JSON, so these fragments match the "s" and "m" keys as written by
            // the app.
            WaitForLog(phone, "\"s\":\"LocationProviderChangedReceiver\",\"m\":\"AND_LOCATION_MODE_CHANGED\"");
            WaitForLog(phone, "\"m\":\"AND_LOCATION_PERMISSION_OFF\"");
        }

        [Fact]
        public void DataSaverShowsTheNotificationAndHomeBannerUntilItIsOff() => SwitchShowsNotificationAndBannerUntilSwitchedBack("datasaver on", "datasaver off", 335);

        [Fact]
        public void WifiPowerSavingAndTimeZoneChangesAreLogged()
        {
            using var phone = new PhoneSession();
            phone.WaitFor("== TermsPage");
            phone.Do("wifi off");
            phone.Do("powersave on");
            phone.Do("timezone Asia/Tokyo");
            WaitForLog(phone, "\"s\":\"SystemMonitorChangedReceiver\",\"m\":\"WIFI\"");
            WaitForLog(phone, "\"s\":\"SystemMonitorChangedReceiver\",\"m\":\"NETWORKING\"");
            WaitForLog(phone, "\"s\":\"ClockReceiver\",\"m\":\"TIME\"");
        }

        [Fact]
        public void BluetoothPermissionsDeniedAreAskedAgainAndGateSetup()
        {
            using var phone = new PhoneSession();
            phone.WaitFor("[alert]");
            phone.Do("answer allow");
            phone.Do("answer allow");
            phone.Do("answer ok");
            // The alert and the two earlier dialogs are answered before the Bluetooth scan and
            // connect requests, which are then both denied.
            phone.WaitFor("android.permission.BLUETOOTH_SCAN");
            phone.Do("answer deny");
            phone.WaitFor("android.permission.BLUETOOTH_CONNECT");
            phone.Do("answer deny");
            phone.Do("tap TnC_AcceptButton");
            // A disabled button is printed with "(disabled)".
            phone.WaitFor("(disabled)  #GettingStarted_SetupNowButton");
            phone.Do("answer allow");
            phone.Do("answer allow");
            // An enabled button is printed as "[label]", so this match means Set up now became
            // enabled.
            phone.WaitFor("]  #GettingStarted_SetupNowButton");
        }

        [Fact]
        public void BatteryExemptionIsAskedAtFirstStartAndAgainAfterThePermissions()
        {
            using var phone = new PhoneSession();
            phone.WaitFor("[opens android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS package:com.cytebex.crm.ngq.patient]");
            phone.WaitFor("[alert]");
            phone.Do("answer deny");
            phone.Do("answer deny");
            phone.Do("answer ok");
            phone.Do("answer allow");
            phone.Do("answer allow");
            // The battery exemption request must open a second time, after the permissions are
            // answered.
            phone.WaitFor("[opens android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS");
        }

        [Fact]
        public void WithoutInternetTheNotificationAndBannerShowUntilItIsBack() => SwitchShowsNotificationAndBannerUntilSwitchedBack("wifi off", "wifi on", 338);

        /// <summary>On the paired phone's Home, the switch shows the notification and a banner, and switching back takes both away.</summary>
        private static void SwitchShowsNotificationAndBannerUntilSwitchedBack(string command, string back, int notification)
        {
            using var phone = PairedPhone.Home();
            phone.Do(command);
            // The notification check comes first, and the banner is then polled because it can
            // appear later.
            phone.WaitFor($"[notification {notification}]");
            WaitForScreen(phone, screen => screen.Contains("#Banner_MainText"));
            phone.Do(back);
            phone.WaitFor($"[notification {notification} removed]");
            // Both the notification and the banner must go away once the switch is reversed.
            WaitForScreen(phone, screen => !screen.Contains("#Banner_MainText"));
        }

        /// <summary>Waits until the screen the host printed last passes the test.</summary>
        private static void WaitForScreen(PhoneSession phone, Func<string, bool> test)
        {
            // The 30-second deadline is checked only after each look at the screen, so at least
            // one check always runs.
            var until = DateTime.UtcNow.AddSeconds(30);
            string screen;
            while (true)
            {
                var printed = phone.Printed();
                // The +1 skips the newline, so the slice starts at "== PageName". Skip(1) drops
                // that header, and TakeWhile keeps the two-space indented element lines after it.
                // For "\n== HomePage\n  a  #X\n[notification 247]", the screen is "  a  #X". When
                // no header is found, -1 + 1 gives 0, so the whole output is used.
                screen = string.Join("\n", printed.Substring(printed.LastIndexOf("\n== ") + 1).Split('\n').Skip(1).TakeWhile(l => l.StartsWith("  ")));
                if (test(screen))
                {
                    return;
                }
                // Once the deadline has passed, the test fails with the last screen that was seen.
                Assert.True(DateTime.UtcNow < until, "the screen stayed:\n" + screen);
                Thread.Sleep(250);
            }
        }

        /// <summary>Waits until the app's log files in the phone folder hold the entry.</summary>
        private static void WaitForLog(PhoneSession phone, string entry) =>
            PhoneSession.WaitUntil(() => Directory.GetFiles(phone.Folder, "*", SearchOption.AllDirectories)
                .Where(f => f.Contains("ToSendToAppInsight")).Any(f => File.ReadAllText(f).Contains(entry)), 30, "not logged: " + entry);
    }
}
