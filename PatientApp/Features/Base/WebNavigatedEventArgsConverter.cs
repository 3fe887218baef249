using System;
using System.Globalization;
using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// Hands a web view's Navigated event on to the view model command as the load's result.
    /// </summary>
    public class WebNavigatedEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((WebNavigatedEventArgs)value).Result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
