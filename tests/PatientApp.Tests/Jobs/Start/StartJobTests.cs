using Tests.Jobs.Harness;
using Xunit;

namespace Tests.Jobs.Start
{
    /// <summary>The program's start and the first setup screens, run through stubs/AndroidHost against stubs/Cloud.</summary>
    public class StartJobTests
    {
        [Fact]
        public void J1_FreshInstallShowsTermsOverGettingStarted()
        {
            using var phone = new PhoneSession();
            phone.WaitFor("== TermsPage");
            phone.Do("tap TnC_AcceptButton");
            phone.WaitFor("== GettingStartedPage");
        }
    }
}
