using System;
using System.Globalization;
using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// Hands a web view's Navigating event on to the view model command as the URL being loaded.
    /// </summary>
    public class WebNavigatingEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((WebNavigatingEventArgs)value).Url;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
