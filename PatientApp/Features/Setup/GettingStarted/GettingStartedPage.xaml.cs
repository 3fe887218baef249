/*
 * Code-behind for a BasePage subclass whose layout comes entirely from its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PatientApp.Features.Base;

namespace PatientApp.Features.Setup.GettingStarted
{
    public partial class GettingStartedPage : BasePage
    {
        /// <summary>
        /// Without InitializeComponent the controls declared in XAML would never be created.
        /// </summary>
        public GettingStartedPage() => InitializeComponent();
    }
}
