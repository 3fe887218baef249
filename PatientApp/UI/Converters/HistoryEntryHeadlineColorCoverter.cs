using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// A history entry still waiting for upload has a light headline; a finished one a dark
    /// headline.
    /// </summary>
    public class HistoryEntryHeadlineColorCoverter : BoolToColorConverter
    {
        protected override Color TrueColor => Resource("Text_Light");

        protected override Color FalseColor => Resource("Text_Dark");
    }
}
