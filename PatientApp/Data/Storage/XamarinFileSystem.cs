/*
 * Implements IFileSystem by passing calls through to Xamarin.Essentials FileSystem. When
 * DeviceInfo reports an unknown platform, both directory getters return the fixed path c:/Temp
 * instead. OpenAppPackageFileAsync has no such fallback. FileStorage builds its iOS legacy path
 * from AppDataDirectory.
 */
using PatientApp.Utilities.Xamarin.Essentials.Interfaces;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PatientApp.Data.Storage
{
    public class XamarinFileSystem : IFileSystem
    {
        public string CacheDirectory
        {
            get
            {
                // The platform is checked on every read, so the result is not cached.
                if (DeviceInfo.Platform == DevicePlatform.Unknown)
                {
                    return "c:/Temp";
                }
                else
                {
                    return FileSystem.CacheDirectory;
                }
            }
        }

        public string AppDataDirectory
        {
            get
            {
                if (DeviceInfo.Platform == DevicePlatform.Unknown)
                {
                    return "c:/Temp";
                }
                else
                {
                    return FileSystem.AppDataDirectory;
                }
            }
        }

        public Task<Stream> OpenAppPackageFileAsync(string filename)
        {
            return FileSystem.OpenAppPackageFileAsync(filename);
        }
    }
}
