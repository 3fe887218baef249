/*
 * Code-behind for a StackLayout whose content is defined in its XAML and built by
 * InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.Shared
{
    public partial class MaskingFrame : StackLayout
    {
        public MaskingFrame()
        {
            InitializeComponent();
        }
    }
}
