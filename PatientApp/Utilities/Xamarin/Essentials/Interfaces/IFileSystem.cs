using System.IO;
using System.Threading.Tasks;

namespace PatientApp.Utilities.Xamarin.Essentials.Interfaces
{
    /// <summary>
    /// The file system class holds properties and methods for easily opening files.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// Asynchronously open a file that is located in the AppX package as a Stream.
        /// </summary>
        /// <param name="filename">The name of the file to open.</param>
        /// <returns>A Stream representing the file that was opened.</returns>
        Task<Stream> OpenAppPackageFileAsync(string filename);

        /// <summary>
        /// Gets the unique file path to the app's data directory for local (not app data roaming) cache data specific to this application.
        /// </summary>
        /// <value>The directory for local (not app data roaming) cache data specific to this application.</value>
        string CacheDirectory { get; }

        /// <summary>
        /// Gets the unique file path to the app's data directory for local (not app data roaming) data that is not to be uploaded for roaming specific to this application.
        /// </summary>
        /// <value>The directory for local (not app data roaming) data that is not to be uploaded for roaming specific to this application.</value>
        string AppDataDirectory { get; }

    }
}
