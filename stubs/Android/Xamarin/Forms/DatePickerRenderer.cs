// Stands in for Xamarin.Forms' Android date picker renderer (Xamarin.Forms.Platform.Android.DatePickerRenderer)
// and the ExportRenderer attribute that replaces it: the renderer keeps the text the phone shows for a
// DatePicker.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Widget;

namespace Xamarin.Forms
{
    /// <summary>
    /// Makes the target renderer type render elements of the handler type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Shows a DatePicker's date in its Format, in the current culture, in an EditText.
    /// </summary>
    public class DatePickerRenderer : IRegisterable
    {
        public DatePickerRenderer(Context context)
        {
            Context = context;
        }

        protected Context Context { get; }

        /// <summary>
        /// The text field on screen.
        /// </summary>
        public EditText Control { get; private set; }

        /// <summary>
        /// The DatePicker shown.
        /// </summary>
        public DatePicker Element { get; private set; }

        /// <summary>
        /// Puts the picker on screen.
        /// </summary>
        internal void Attach(DatePicker element)
        {
            Element = element;
            Control = new EditText(Context);
            element.PropertyChanged += OnElementPropertyChanged;
            OnAttachedToWindow();
        }

        protected virtual void OnAttachedToWindow()
        {
            UpdateText();
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == DatePicker.DateProperty.PropertyName || e.PropertyName == DatePicker.FormatProperty.PropertyName)
            {
                UpdateText();
            }
        }

        private void UpdateText()
        {
            Control.Text = Element.Date.ToString(Element.Format);
        }
    }
}
