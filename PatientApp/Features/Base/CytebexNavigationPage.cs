/*
 * A NavigationPage that sets its bar text colour to white on construction.
 */
using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    public class CytebexNavigationPage : NavigationPage
    {
        public CytebexNavigationPage() :base()
        {
            BarTextColor = Color.White;
        }
    }
}
