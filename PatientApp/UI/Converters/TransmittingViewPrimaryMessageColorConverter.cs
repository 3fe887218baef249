using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// The transmission result message is in the success colour after a successful transmission,
    /// else in the error colour.
    /// </summary>
    public class TransmittingViewPrimaryMessageColorConverter : BoolToColorConverter
    {
        protected override Color TrueColor => Resource("Text_Success");

        protected override Color FalseColor => Resource("Text_Error");
    }
}
