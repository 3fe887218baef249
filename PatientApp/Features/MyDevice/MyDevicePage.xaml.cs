/*
 * Code-behind for a navigation page whose XAML is compiled at build time.
 */
using PatientApp.Features.Base;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.MyDevice
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyDevicePage : BaseNavigationPage
    {
        public MyDevicePage()
        {
            // Builds the controls declared in the XAML markup.
            InitializeComponent();
        }
    }
}
