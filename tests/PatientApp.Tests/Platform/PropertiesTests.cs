/*
 * Saves a certificate through one SecurityDAO, reads it back through a new one, and checks that
 * the stored file does not hold its plain text.
 */
using System.IO;
using PatientApp.Data;
using PatientApp.Data.Storage;
using Xunit;

namespace Tests.Platform
{
    public class PropertiesTests
    {
        [Fact]
        public void SavedDataIsReadBackEncryptedByANewDao()
        {
            PlatformServices.Register();
            var dao = new SecurityDAO();
            dao.SecurityData.AddCertificate("AliasTest", "certificate text");
            dao.Save();

            Assert.Equal("certificate text", new SecurityDAO().SecurityData.GetCertificate("AliasTest"));
            var file = Path.Combine(FileStorage.StorageDirectoryPath, "storage.dat");
            // ReadAllText decodes the file as UTF-8, so this checks the text is absent in that
            // encoding.
            Assert.DoesNotContain("certificate text", System.IO.File.ReadAllText(file));
        }
    }
}
