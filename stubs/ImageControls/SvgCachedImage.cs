// Stands in for FFImageLoading's SVG image (Xamarin.FFImageLoading.Svg.Forms, not served here), in the
// assembly FFImageLoading.Svg.Forms that the XAML names. Written from the app's callers.
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    /// <summary>
    /// An image whose source is an SVG (or PNG) file name.
    /// </summary>
    public class SvgCachedImage : CachedImage
    {
    }
}
