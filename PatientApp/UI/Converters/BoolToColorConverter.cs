using System;
using System.Globalization;
using Xamarin.Forms;

namespace PatientApp.UI.Converters
{
    /// <summary>
    /// Shows a bound bool as one of two colours. The colours are read when the binding converts,
    /// so the app resources they come from must be loaded by then.
    /// </summary>
    public abstract class BoolToColorConverter : IValueConverter
    {
        protected abstract Color TrueColor { get; }

        protected abstract Color FalseColor { get; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool flag && flag ? TrueColor : FalseColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        protected static Color Resource(string key)
        {
            return (Color)Application.Current.Resources[key];
        }
    }
}
