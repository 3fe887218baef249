using System.Linq;

namespace PatientApp.Utilities
{
    /// <summary>
    /// Extensions of the app version string.
    /// </summary>
    public static class AppVersionExtensions
    {
        /// <summary>
        /// The first three parts of a version: "1.2.3.4567" gives "1.2.3"; shorter versions stay as
        /// they are.
        /// </summary>
        public static string GetShortAppVersion(this string version)
        {
            return version == null ? null : string.Join(".", version.Split('.').Take(3));
        }
    }
}
