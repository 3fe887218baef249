// Stands in for the platform half of Xamarin.Essentials' DeviceInfo and DeviceDisplay: the phone and its
// screen.
using Android.OS;

namespace Xamarin.Essentials
{
    public enum DevicePlatform
    {
        Unknown,
        iOS,
        Android
    }

    public enum DeviceIdiom
    {
        Unknown,
        Phone
    }

    /// <summary>
    /// An Android phone, described by its Build values.
    /// </summary>
    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static string VersionString => Build.VERSION.Release;
        public static string Manufacturer => Build.Manufacturer;
        public static string Model => Build.Model;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
    }

    public enum DisplayOrientation
    {
        Unknown,
        Portrait
    }

    public enum DisplayRotation
    {
        Rotation0
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation, DisplayRotation rotation)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
            Rotation = rotation;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
        public DisplayOrientation Orientation { get; }
        public DisplayRotation Rotation { get; }
    }

    /// <summary>
    /// The phone's screen: 1080 x 2400 pixels at 2.625 pixels a unit, held in portrait as the
    /// activity asks.
    /// </summary>
    public static class DeviceDisplay
    {
        /// <summary>
        /// Whether the app keeps the screen from locking.
        /// </summary>
        public static bool KeepScreenOn { get; set; }

        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    }
}
