/*
 * Replaces the Android renderer for every Xamarin.Forms DatePicker, through the assembly-level
 * export, and writes the native control's text with the element's Format under the "en" culture.
 * The text is set when the view attaches to the window and again whenever Date or Format changes,
 * so the shown date does not follow the device culture.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Android.Content;
using Android.Widget;
using PatientApp.Droid.CustomRenderers;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.DatePicker), typeof(GregorianDatePickerRenderer))]

namespace PatientApp.Droid.CustomRenderers
{
    [ExcludeFromCodeCoverage] // exclude this class because it is pure view and nothing to test.
    public class GregorianDatePickerRenderer : DatePickerRenderer
    {
        public GregorianDatePickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            // Called after the base so this en-formatted text is the last value written to the
            // control.
            Control.Text = Element.Date.ToString(Element.Format, new CultureInfo("en")); // format date GN to use latin number instead of arabic
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == Xamarin.Forms.DatePicker.DateProperty.PropertyName ||
                e.PropertyName == Xamarin.Forms.DatePicker.FormatProperty.PropertyName)
            {
                // Runs after the base handler above, so its en text replaces whatever the base
                // wrote for these two properties.
                UpdateDateFromModel(true);
            }
            else
            {
                base.OnElementPropertyChanged(sender, e);
            }
        }
        private void UpdateDateFromModel(bool animate)
        {
            Control.Text = Element.Date.ToString(Element.Format, new CultureInfo("en"));
        }
    }
}
