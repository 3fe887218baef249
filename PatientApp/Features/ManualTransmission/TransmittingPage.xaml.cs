/*
 * Xamarin.Forms navigation page whose controls come from its paired XAML markup.
 */
using Xamarin.Forms;

namespace PatientApp.Features.ManualTransmission
{
    public partial class TransmittingPage : Base.BaseNavigationPage
    {
        public TransmittingPage()
        {
            // Builds the XAML-declared controls, so any code that uses them must come after this
            // call.
            InitializeComponent();
        }
    }
}
