using System;
using System.IO;
using System.Linq;
using Tests.Jobs.Harness;
using static Tests.Jobs.Harness.BackEnd;
using Xunit;

namespace Tests.Jobs.Monitoring
{
    /// <summary>
    /// Monitoring on a paired phone: the app scans for the implant while set up and runs
    /// the due profiles when it is seen, run through stubs/AndroidHost against stubs/Cloud with
    /// stubs/Implant in range, on a copy of <see cref="PairedPhone"/>.
    /// </summary>
    public class MonitoringJobTests
    {
        [Fact]
        public void AFollowUpKeepsItsLocalTimeRunsWhenTheImplantIsSeenAndItsRecordGoesWhenOnline()
        {
            using var phone = PairedPhone.Home();
            phone.Do("timezone Etc/UTC");
            // the clinic sets the daily follow-up at 2 hours and 30 seconds from now, local time
            SendFollowUp(phone.AzureId(), DateTimeOffset.UtcNow.AddHours(2).AddSeconds(30));
            phone.WaitForCloud("hub: profileReceipt");
            // two hours east the follow-up keeps its time of day, so it is due in 30 seconds
            phone.Do("timezone Etc/GMT-2");
            phone.Do("wifi off");
            phone.Do("background");
            PhoneSession.WaitUntil(() => Records(phone).Any(), 120, "no session record was kept within 120s");
            phone.Do("foreground");
            phone.WaitFor("Device check successful  #Home_PrimaryMessageText");
            phone.Do("tap Home_HistoryButton");
            phone.WaitFor("The scheduled transmission will be sent when the connection returns.  #History_Text2");
            phone.Do("wifi on");
            phone.WaitForCloud("receipt sent", 60);
            phone.WaitForCloud("hub: sessionRecordReceiptAck");
            phone.WaitFor("Scheduled transmission  #History_Text1");
            Assert.Empty(Records(phone));
        }

        #region helpers

        /// <summary>The back end sends the profiles with the daily follow-up (200) first at this wall-clock time.</summary>
        private static void SendFollowUp(string azureId, DateTimeOffset wallClock)
        {
            var changes = $$"""{"200": {"eventTime": {"eventType": "PERIODIC", "eventSchedule": {"periodic": {"eventTime": {{wallClock.ToUnixTimeSeconds()}}, "eventInterval": 1440} } } } }""";
            Post($"/devices/{azureId}/send/profileUpdate", changes);
        }

        /// <summary>The session record files the phone keeps until their receipt.</summary>
        private static string[] Records(PhoneSession phone) =>
            Directory.GetDirectories(phone.Folder, "sessionRecords", SearchOption.AllDirectories).SelectMany(Directory.GetFiles).ToArray();

        #endregion
    }
}
