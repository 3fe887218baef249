/*
 * Code-behind for a XAML page built on BaseNavigationPage, with its markup compiled at build time.
 */
using PatientApp.Features.Base;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ManualTransmission
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ManualTransmissionPage : BaseNavigationPage
    {
        public ManualTransmissionPage()
        {
            // Builds the page's XAML-defined elements, which are unavailable before this call.
            InitializeComponent();
        }
    }
}
