/*
 * Supplies the app configuration through one lazily created shared instance. Load must run before
 * GetConfigurations, which otherwise throws. Load reads config.json from the assembly's embedded
 * resources and deserializes it into ApplicationConfiguration, falling back to a default-built
 * instance when that yields nothing. Once a configuration is held, later Load calls keep it.
 * Resource lookup and JSON parsing are public, so other embedded files can be read the same way.
 */
using Cytebex.Services.Platform.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace Cytebex.Config
{
    public class ConfigurationManager : IConfigurationManager
    {
        #region Private members
        private ApplicationConfiguration _applicationConfiguration;
        #endregion

        #region IConfigurationManager

        /// <summary>
        /// Shared instance of type IConfigurationManager
        /// </summary>
        private static Lazy<IConfigurationManager> instance = new Lazy<IConfigurationManager>(() => new ConfigurationManager(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// With PublicationOnly, racing threads may each run the constructor, but all of them
        /// receive the same first-published instance.
        /// </summary>
        public static IConfigurationManager SharedInstance
        {
            get
            {
                return instance.Value;
            }
        }

        private String configFilename = "config.json";
        private ConfigurationManager()
        {
        }

        public void Load()
        {
            if (_applicationConfiguration == null)
            {
                _applicationConfiguration = LoadJsonFromEmbeddedResource<ApplicationConfiguration>(configFilename);
                // Null when the resource is missing, unreadable or not valid JSON. Defaults then
                // apply, so GetConfigurations does not throw after Load.
                if (_applicationConfiguration == null)
                {
                    Log.Info(LogEnum.US_CONFIG_07);
                    _applicationConfiguration = new ApplicationConfiguration();
                }
            }
        }

        /// <summary>
        /// Returns the configuration settings for the PatientApp usually based 
        /// on an embedded json file
        /// </summary>
        public ApplicationConfiguration GetConfigurations()
        {
            if (_applicationConfiguration == null)
            {
                throw new InvalidOperationException("Must call load first");
            }
            return _applicationConfiguration;
        }

        public T LoadJsonFromEmbeddedResource<T>(string filename)
        {
            // Starts as default(T), which is null for reference types, and stays so on any
            // failure. Errors are logged, not thrown.
            T returnValue = default;
            try
            {
                // A using block accepts a null stream, so a missing resource skips the read
                // without an exception.
                using (Stream stream = GetStreamFromEmbeddedResource(filename))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string result = reader.ReadToEnd();
                            Log.Info(LogEnum.US_CONFIG_02, null, args: filename);
                            returnValue = JsonConvert.DeserializeObject<T>(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.US_CONFIG_10, ex);
            }
            return returnValue;
        }

        public Stream GetStreamFromEmbeddedResource(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] assemblyResourceNames = assembly.GetManifestResourceNames();
            // Manifest resource names use dots for folders, and this code also turns hyphens into
            // underscores, so "data/my-file.json" is looked for as "data.my_file.json".
            fileName = fileName.Replace("/", ".").Replace("-", "_");
            Stream stream = null;
            foreach (string str in assemblyResourceNames)
            {
                Log.Debug(LogEnum.US_CONFIG_12, null, args: str);
                // This is a substring match on the namespace-qualified name, and the first name
                // containing it wins in the order the assembly lists them. If none match, null is
                // returned. Each name checked is logged at debug level until a match is found.
                if (str.Contains(fileName))
                {
                    stream = assembly.GetManifestResourceStream(str);
                    break;
                }
            }
            return stream;
        }

        #endregion
    }
}
