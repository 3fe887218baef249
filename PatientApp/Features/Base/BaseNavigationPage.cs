/*
 * Extends BasePage with bindable properties for a page title, back-button text and a back-button
 * flag, which layouts or view models can bind to. The flag defaults to true and also controls the
 * hardware back button: when it is false, the press is reported as handled and the page stays put.
 */
using Xamarin.Forms;

namespace PatientApp.Features.Base
{
    public class BaseNavigationPage : BasePage
    {
        /// <summary>
        /// No change callback is attached, so setting these properties only updates bound targets
        /// and nothing else on the page reacts.
        /// </summary>
        public static readonly BindableProperty PageTitleTextProperty =
            BindableProperty.Create(
                propertyName: nameof(PageTitleText),
                returnType: typeof(string),
                declaringType: typeof(BaseNavigationPage),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: null);
        public static readonly BindableProperty BackButtonTextProperty =
            BindableProperty.Create(
                propertyName: nameof(BackButtonText),
                returnType: typeof(string),
                declaringType: typeof(BaseNavigationPage),
                defaultValue: null,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: null);
        public static readonly BindableProperty HasBackButtonProperty =
            BindableProperty.Create(
                propertyName: nameof(HasBackButton),
                returnType: typeof(bool),
                declaringType: typeof(BaseNavigationPage),
                defaultValue: true,
                defaultBindingMode: BindingMode.OneWay,
                propertyChanged: null);

        public string PageTitleText
        {
            get { return (string)GetValue(PageTitleTextProperty); }
            set { SetValue(PageTitleTextProperty, value); }
        }


        public string BackButtonText
        {
            get { return (string)GetValue(BackButtonTextProperty); }
            set { SetValue(BackButtonTextProperty, value); }
        }


        public bool HasBackButton
        {
            get { return (bool)GetValue(HasBackButtonProperty); }
            set { SetValue(HasBackButtonProperty, value); }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true tells Xamarin.Forms the press was handled, which blocks the pop;
            // otherwise the default back behaviour runs.
            return HasBackButton ? base.OnBackButtonPressed() : true;
        }
    }
}
