/*
 * Defines an ETP actions page on BasePage, with build-time XAML compilation skipped.
 */
using PatientApp.Features.Base;

using Xamarin.Forms.Xaml;

namespace PatientApp.Features.ETP
{
    [XamlCompilation (XamlCompilationOptions.Skip)]
    public partial class ActionsPage : BasePage
    {
        public ActionsPage ()
        {
        }
    }
}
