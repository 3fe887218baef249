/*
 * Builds a BaseWebPage subclass whose constructor loads its paired XAML layout.
 */
using PatientApp.Features.Base;
using Xamarin.Forms;

namespace PatientApp.Features.Help
{
    public partial class FaqPage : BaseWebPage
    {
        public FaqPage()
        {
            InitializeComponent();
        }
    }
}
