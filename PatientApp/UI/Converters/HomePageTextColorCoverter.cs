using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// A home tile's text is in the primary colour while the tile is enabled, and faint while it is
    /// disabled.
    /// </summary>
    public class HomePageTextColorCoverter : BoolToColorConverter
    {
        protected override Color TrueColor => Resource("Text_Primary");

        protected override Color FalseColor => Resource("Text_Faint");
    }
}
