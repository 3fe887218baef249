/*
 * Code-behind for a BasePage whose XAML is compiled at build time; it only loads that markup.
 */
using Prism.Mvvm;
using PatientApp.Features.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ETP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigurationPage : BasePage
    {
        public ConfigurationPage()
        {
            // Creates the XAML-declared controls, which are null until this runs.
            InitializeComponent();
        }
    }
}
