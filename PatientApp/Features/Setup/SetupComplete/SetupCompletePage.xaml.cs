/*
 * Page that loads its XAML layout and ignores back button presses, so back navigation is blocked.
 */
using PatientApp.Features.Base;

namespace PatientApp.Features.Setup.SetupComplete
{
    public partial class SetupCompletePage : BasePage
    {
        public SetupCompletePage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the default back navigation never
            // runs.
            return true;
        }
    }
}
