using PatientApp.UI.Controls;
using Xamarin.Forms;

// The icon font ships embedded in this assembly; the platforms load it under its alias.
[assembly: ExportFont("IconFont.ttf", Alias = IconFontLabel.IconFontFamily)]

namespace PatientApp.UI.Controls
{
    /// <summary>
    /// A label in the icon font, so its text shows the glyphs of <see cref="IconFont"/>.
    /// </summary>
    public class IconFontLabel : Label
    {
        /// <summary>
        /// The font family name of the icon font.
        /// </summary>
        public const string IconFontFamily = "IconFont";

        public IconFontLabel()
        {
            FontFamily = IconFontFamily;
        }
    }
}
