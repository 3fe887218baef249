/*
 * Code-behind for a BasePage subclass whose content comes from build-time compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ETP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusPage : PatientApp.Features.Base.BasePage
    {
        public StatusPage()
        {
            // Builds the XAML-defined content; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
