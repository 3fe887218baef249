/*
 * A banner view that shows one warning message for the current WarningBannerType, sliding into
 * view or hiding itself. Setting WarningBanner runs the property-changed callback, which picks the
 * localized text for the type or hides the banner for None. RepopulateText re-runs the same logic
 * to refresh the text, and UnsubscribeWhenDestroyed detaches the view's handlers from the IEvent
 * service.
 */
using Xamarin.Forms;
using PatientApp.Data.Enums;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Localize;
using PatientApp.Features.Base;
using PatientApp.Resources.Localization;

namespace PatientApp.Features.Shared
{
    public partial class WarningBannerView : ContentView
    {
        /// <summary>
        /// TwoWay by default, so a binding on this property also writes changes back to its source;
        /// every change is routed to OnWarningBannerChanged.
        /// </summary>
        public static readonly BindableProperty WarningBannerProperty =
            BindableProperty.Create(nameof(WarningBanner),
                typeof(WarningBannerType),
                typeof(WarningBannerView),
                propertyChanged: OnWarningBannerChanged,
                propertyChanging: null,
                defaultBindingMode: BindingMode.TwoWay);

        public WarningBannerView()
        {
            InitializeComponent();

            // Bindings in the view's XAML resolve against the view's own properties rather than an
            // inherited context.
            BindingContext = this;
        }

        public WarningBannerType WarningBanner
        {
            get => (WarningBannerType)GetValue(WarningBannerProperty);

            set => SetValue(WarningBannerProperty, value);
        }

        /// <summary>
        /// Removes this view's LanguageChangedEvent and AppDestroyedEvent handlers, including the
        /// handler for this very method.
        /// </summary>
        public virtual void UnsubscribeWhenDestroyed()
        {
            ServiceUtil.Get<IEvent>().Unsubscribe<LanguageChangedEvent>(RepopulateText);
            ServiceUtil.Get<IEvent>().Unsubscribe<AppDestroyedEvent>(UnsubscribeWhenDestroyed);
        }

        /// <summary>
        /// A BindableProperty callback does not fire when the value is unchanged, so the handler is
        /// called directly with the current value as both old and new to re-read the localized
        /// text.
        /// </summary>
        public virtual void RepopulateText()
        {
            OnWarningBannerChanged(WarningBanner, WarningBanner);
        }

        /// <summary>
        /// Static entry point required by BindableProperty; it casts the sender back to this view
        /// and forwards the old and new values as WarningBannerType.
        /// </summary>
        private static  void OnWarningBannerChanged(BindableObject warningBannerProperty, object oldValue, object newValue)
        {
            var control = (WarningBannerView)warningBannerProperty;

            control.OnWarningBannerChanged((WarningBannerType)oldValue, (WarningBannerType)newValue);
        }

        private void OnWarningBannerChanged(WarningBannerType oldValue, WarningBannerType newValue)
        {
            switch (newValue)
            {
                case WarningBannerType.NetworkNotAvailable:
                    // This key and the server-down key also pass a Strings resource value to
                    // Localize, unlike the other cases.
                    primaryText.Text = "msg.no_internet_tip".Localize(Strings.msg_no_internet_tip);
                    break;
                case WarningBannerType.BluetoothDisabled:
                    primaryText.Text = "msg.no_BLE_tip".Localize();
                    break;
                case WarningBannerType.ServerUnavailable:
                    primaryText.Text = "msg.server_down".Localize(Strings.msg_server_down);
                    break;
                case WarningBannerType.LocationServicesOff:
                    primaryText.Text = "msg.no_location_services".Localize();
                    break;
                case WarningBannerType.RestrictedBackgroundStatus:
                    primaryText.Text = "msg.no_app_bkgd_data".Localize();
                    break;
                case WarningBannerType.StorageMemoryLow:
                    primaryText.Text = "msg.no_space_tip".Localize();
                    break;
                case WarningBannerType.NotIgnoringBatteryOptimizations:
                    primaryText.Text = "msg.battery_optim_on".Localize();
                    break;
                case WarningBannerType.BluetoothPermissionNotGranted:
                    primaryText.Text = "msg.no_bluetooth_permission_banner".Localize();
                    break;
                // Visibility is cleared before the slide to Y -140 over 400 ms starts, and the
                // early return skips the show step below.
                case WarningBannerType.None:
                    IsVisible = false;
                    this.TranslateTo(0, -140, 400, Easing.Linear);
                    return;
            }

            // Any other value, including a type with no case above, shows the banner and slides it
            // to Y 80; an unmatched type keeps the previous text.
            IsVisible = true;
            this.TranslateTo(0, 80, 400, Easing.Linear);
        }
    }
}
