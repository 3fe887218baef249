using System.IO;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.File;
using PatientApp.Data;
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
            var file = Path.Combine(ServiceUtil.Get<IFileSystem>().LocalStorage.FullPath, dao.Key);
            Assert.DoesNotContain("certificate text", System.IO.File.ReadAllText(file));
        }
    }
}
