/*
 * Code-behind for a tabbed page that builds its markup-defined content when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ETP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EtpPage : TabbedPage
    {
        public EtpPage()
        {
            InitializeComponent();
        }
    }
}
