using Xamarin.Forms;

namespace PatientApp.UI.Controls
{
    /// <summary>
    /// The date picker of the patient's date of birth. The Android head's date picker renderer
    /// shows its date in the Gregorian calendar with Latin digits, whatever the phone's locale.
    /// </summary>
    public class GregorianDatePicker : DatePicker
    {
    }
}
