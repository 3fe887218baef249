/*
 * Unit tests of app pieces run in process: a history entry written by one DAO and read by another,
 * credential bytes taken from a named certificate extension, and the first route chosen from setup
 * and terms state. The first and third tests register the platform services first. The third also
 * loads configuration and registers dependencies. It then swaps the navigation hook for one that
 * only records paths, and puts the saved hook back in a finally block so that later tests get the
 * real one.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Cytebex.Config;
using Cytebex.Services.Platform.Data;
using PatientApp;
using PatientApp.Data;
using PatientApp.Features.History;
using PatientApp.PIM.Profiles;
using PatientApp.Utilities;
using Tests.Platform;
using Xunit;

namespace Tests.App
{
    public class AppTests
    {
        [Fact]
        public void HistoryEntryIsReadBackAfterARestartOfItsDao()
        {
            PlatformServices.Register();
            // An offset of two hours rather than UTC, so reading the entry back shows whether the
            // offset is kept and not just the instant.
            var timestamp = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));

            var added = new HistoryDAO().Add(ProfileType.PatientInitiatedFollowUp, timestamp, HistoryStatus.Pending);
            // A second, separate DAO instance reads the entry by the id that the first returned.
            var read = new HistoryDAO().Get(added.Id);

            Assert.Equal(ProfileType.PatientInitiatedFollowUp, read.ProfileId);
            Assert.Equal(timestamp, read.Timestamp);
            // DateTimeOffset equality compares instants only, so a value read back as UTC would
            // pass the line above; this line checks the offset itself.
            Assert.Equal(TimeSpan.FromHours(2), read.Timestamp.Offset);
            Assert.Equal(HistoryStatus.Pending, read.Status);
        }

        [Fact]
        public void CredentialIsTakenFromTheExtensionItsIdentifierNames()
        {
            var credential = new byte[] { 1, 2, 3, 4 };
            // The extension value is the credential wrapped as a DER OCTET STRING, and the
            // extractor must unwrap it back to the four raw bytes.
            var writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteOctetString(credential);
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=App", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.12514.20.2.4.11", writer.Encode(), false));
            // A self-signed certificate valid for one day, exported as PEM text, the form the
            // extractor takes.
            var record = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem();

            Assert.Equal(credential, CredentialExtractor.ExtractCredential("1.3.6.1.4.1.12514.20.2.4.11", record));
            // The extractor asks for a neighbouring identifier that the certificate lacks, so it
            // must get null.
            Assert.Null(CredentialExtractor.ExtractCredential("1.3.6.1.4.1.12514.20.2.4.12", record));
            Assert.Null(CredentialExtractor.ExtractCredential("1.3.6.1.4.1.12514.20.2.4.11", "no certificate"));
        }

        [Fact]
        public void SetupAndTermsStateChooseTheInitialRoute()
        {
            PlatformServices.Register();
            ConfigurationManager.SharedInstance.Load();
            Dependencies.SharedInstance.RegisterAll();
            var routes = new List<string>();
            var navigate = NavigationHelper.TestableNavigateAsync;
            // The hook records each requested path and completes at once, so no page is shown.
            NavigationHelper.TestableNavigateAsync = (navigationService, path) => { routes.Add(path); return Task.CompletedTask; };
            try
            {
                var appData = Repository.Get<IAppDAO>().AppData;
                // The app data object is changed between the three calls, so the routes expected
                // are terms under getting started, then getting started alone once terms are
                // accepted for the current culture's name, then home once setup is also complete.
                PatientApplication.SharedInstance.ShowInitialScreen();
                appData.TncAccepted[CultureInfo.CurrentCulture.ToString()] = true;
                PatientApplication.SharedInstance.ShowInitialScreen();
                appData.SetupComplete = true;
                PatientApplication.SharedInstance.ShowInitialScreen();
            }
            finally
            {
                NavigationHelper.TestableNavigateAsync = navigate;
            }

            Assert.Equal(new[] { "/CytebexNavigationPage/GettingStartedPage/TermsPage", "/CytebexNavigationPage/GettingStartedPage", "/CytebexNavigationPage/HomePage" }, routes);
        }
    }
}
