/*
 * Code-behind for a BasePage-derived page whose constructor only builds its XAML-declared layout.
 */
using Xamarin.Forms;
using PatientApp.Features.Base;


namespace PatientApp.Features.Setup.DeliveryMethod
{
    public partial class DeliveryMethodPage : BasePage
    {
        public DeliveryMethodPage()
        {
            InitializeComponent();
        }
    }
}
