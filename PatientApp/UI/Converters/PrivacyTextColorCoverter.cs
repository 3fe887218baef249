using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// The terms link looks like a link once the texts are localized, and faint while it cannot be
    /// tapped.
    /// </summary>
    public class PrivacyTextColorCoverter : BoolToColorConverter
    {
        protected override Color TrueColor => Resource("Text_Link");

        protected override Color FalseColor => Resource("Text_Faint");
    }
}
