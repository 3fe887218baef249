using System;
using System.Globalization;
using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// Turns the flow direction into the rotation of an arrow glyph: right-to-left layouts turn
    /// it half round, so back and next arrows point the way the layout reads.
    /// </summary>
    public class FlowDirectionRotationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is FlowDirection flowDirection && flowDirection == FlowDirection.RightToLeft ? 180d : 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
