// Stands in for FFImageLoading's Xamarin.Forms image (Xamarin.FFImageLoading.Forms, not served here):
// an Image that takes its source; loading and caching are left to the platform. Written from the
// app's callers.
namespace FFImageLoading.Forms
{
    /// <summary>
    /// An image shown from Source, with Aspect, as Xamarin.Forms' Image shows it.
    /// </summary>
    public class CachedImage : Xamarin.Forms.Image
    {
    }

    /// <summary>
    /// Turns a file name or URI into an image source, as Xamarin.Forms' converter does.
    /// </summary>
    public class ImageSourceConverter : Xamarin.Forms.TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            return new Xamarin.Forms.ImageSourceConverter().ConvertFromInvariantString(value);
        }
    }
}
