/*
 * Code-behind for a compiled XAML page that loads its layout on construction and keeps the
 * hardware back button from leaving it.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PatientApp.Features.Base;
using PatientApp.UI.Converters;

namespace PatientApp.Features.Terms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TermsPage : BasePage
    {
        public TermsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returning true marks the press as handled, so Xamarin.Forms does not pop this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Back button disable on Terms
            return true;
        }
    }
}
