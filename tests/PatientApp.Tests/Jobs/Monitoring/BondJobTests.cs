using Tests.Jobs.Harness;
using static Tests.Jobs.Harness.BackEnd;
using Xunit;

namespace Tests.Jobs.Monitoring
{
    /// <summary>
    /// The loss of the bond with the implant and pairing again after it, in the run of the app that
    /// paired, through stubs/AndroidHost against stubs/Cloud; the cloud's back end ends the bond with a signed
    /// system profile that asks the phone to clear its data and reset.
    /// </summary>
    public class BondJobTests
    {
        [Fact]
        public void AResetFromTheCloudUnpairsThePhoneAndPairNowPairsItAgain()
        {
            using var phone = new PhoneSession();
            SetupSteps.ToPairDevice(phone);
            SetupSteps.Pair(phone);
            string azureId = phone.AzureId();
            phone.Do("background");
            phone.WaitFor("[notification 10000] Monitoring your heart device");
            Post($"/devices/{azureId}/send/profileUpdate?clearDataAndReset=true");
            phone.WaitForCloud($"hub: imdBondingStatus from {azureId}, signature valid, ServerBondLost");
            phone.WaitFor("[notification 10000 removed]");
            phone.WaitFor("[notification 500] Heart device not paired");
            phone.Do("foreground");
            phone.Do("answer Pair now");
            phone.WaitFor("== PatientInfoPage");
            SetupSteps.ToCodeEntryFromPatientInfo(phone);
            SetupSteps.EnterCode(phone);
            SetupSteps.Pair(phone);
            phone.WaitForCloud($"hub: imdBondingStatus from {azureId}, signature valid, Success");
        }
    }
}
