/*
 * Code-behind for a page compiled from XAML; its constructor only loads the markup-defined
 * content.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ETP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditPage : Features.Base.BasePage
    {
        public EditPage()
        {
            InitializeComponent();
        }

    }
}
