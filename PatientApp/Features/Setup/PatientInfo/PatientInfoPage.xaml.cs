/*
 * Builds the page's XAML-declared controls, then makes DOB_DatePicker show dates in the current UI
 * culture's short date pattern.
 */
using PatientApp.Features.Base;
using PatientApp.Resources;
using Xamarin.Forms;

namespace PatientApp.Features.Setup.PatientInfo
{
    public partial class PatientInfoPage : BasePage
    {
        public PatientInfoPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates DOB_DatePicker from the XAML.
            DOB_DatePicker.Format = System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;
        }
    }
}
