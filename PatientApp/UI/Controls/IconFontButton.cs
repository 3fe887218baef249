using Xamarin.Forms;

namespace PatientApp.UI.Controls
{
    /// <summary>
    /// A button in the icon font that takes EnabledStyle while it is enabled and DisabledStyle
    /// while it is not. A button that sets neither keeps the Style it was given.
    /// </summary>
    public class IconFontButton : Button
    {
        #region Properties

        public static readonly BindableProperty EnabledStyleProperty =
            BindableProperty.Create(nameof(EnabledStyle), typeof(Style), typeof(IconFontButton), null, propertyChanged: OnStyleChanged);

        public static readonly BindableProperty DisabledStyleProperty =
            BindableProperty.Create(nameof(DisabledStyle), typeof(Style), typeof(IconFontButton), null, propertyChanged: OnStyleChanged);

        /// <summary>
        /// The style of the enabled button.
        /// </summary>
        public Style EnabledStyle
        {
            get { return (Style)GetValue(EnabledStyleProperty); }
            set { SetValue(EnabledStyleProperty, value); }
        }

        /// <summary>
        /// The style of the disabled button.
        /// </summary>
        public Style DisabledStyle
        {
            get { return (Style)GetValue(DisabledStyleProperty); }
            set { SetValue(DisabledStyleProperty, value); }
        }

        #endregion

        public IconFontButton()
        {
            FontFamily = IconFontLabel.IconFontFamily;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == IsEnabledProperty.PropertyName)
            {
                UpdateStyle();
            }
        }

        private static void OnStyleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((IconFontButton)bindable).UpdateStyle();
        }

        private void UpdateStyle()
        {
            Style style = IsEnabled ? EnabledStyle : DisabledStyle;
            if (style != null)
            {
                Style = style;
            }
        }
    }
}
