/*
 * Page built from its markup that keeps the hardware back button from leaving it.
 */
using PatientApp.Features.Base;

namespace PatientApp.Features.Compatibility
{
    public partial class CompatibilityPage : BasePage
    {
        public CompatibilityPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the page isn't popped.
            return true;
        }
    }
}
