using System.Globalization;
using System.IO;
using System.Resources;

namespace Cytebex.Services.Platform.Localize
{
    /// <summary>
    /// The strings of one culture, read from the downloaded resources file
    /// "baseName.culture.resources" in resourcesFolder. The file is read whole, so it may be
    /// replaced by a later download while these strings are in use.
    /// </summary>
    public class LocalizedResources
    {
        private readonly ResourceSet resourceSet;

        public LocalizedResources(string baseName, string resourcesFolder, CultureInfo cultureInfo)
        {
            var path = Path.Combine(resourcesFolder, $"{baseName}.{cultureInfo.Name}.resources");
            resourceSet = new ResourceSet(new MemoryStream(System.IO.File.ReadAllBytes(path)));
        }

        /// <summary>
        /// Null for a label the file does not hold, so the caller's fallback applies.
        /// </summary>
        public string this[string label] => resourceSet.GetString(label);
    }
}
