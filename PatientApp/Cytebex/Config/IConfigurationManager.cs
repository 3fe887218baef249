/*
 * Loads application configuration and reads embedded resource files, either as raw streams or as
 * deserialized JSON.
 */
using System.IO;

namespace Cytebex.Config
{
    public interface IConfigurationManager
    {
        void Load();

        ApplicationConfiguration GetConfigurations();

        Stream GetStreamFromEmbeddedResource(string fileName);

        T LoadJsonFromEmbeddedResource<T>(string filename);
    }
}
