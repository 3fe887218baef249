using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// A phone number that can be tapped looks like a link; one that cannot is black, as in
    /// TechSupportView.
    /// </summary>
    public class PhoneNumberColorConverter : BoolToColorConverter
    {
        protected override Color TrueColor => Resource("Text_Link");

        protected override Color FalseColor => Color.Black;
    }
}
