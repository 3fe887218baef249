/*
 * Code-behind for a XAML-compiled setup page that loads its layout and keeps the hardware back
 * button from leaving.
 */
using PatientApp.Features.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.Setup.CodeEntry
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeEntryPage : BasePage
    {
        public CodeEntryPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press handled, so Xamarin.Forms does not pop this
            // page.
            return true;
        }
    }
}
