/*
 * Presents the heart device's battery state and identity as bindable properties for a screen. The
 * constructor sets the battery fields once, and it fills the model name and number from the PIM
 * system profile. After that, the battery fields are refreshed whenever a
 * DeviceBatteryStatusChangedEvent arrives. The base class's subscribe and unsubscribe hooks add
 * and remove that handler. Label properties localize on every read, so RepopulateText only needs
 * to raise change notifications for them.
 */
using System;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using PatientApp.Features.Base;
using static Cytebex.Services.Platform.Common.Extensions.StringExtensions;
using PatientApp.PIM;
using PatientApp.PIM.Profiles;

namespace PatientApp.Features.MyDevice
{
    public class MyDeviceViewModel : BaseNavigationViewModel
    {
        /// <summary>
        /// UpdateBatteryStatus picks the yellow image when DeviceService.DeviceAtERI is true and
        /// the green one otherwise.
        /// </summary>
        public const string BatteryGoodImage = "battery_green.svg";
        public const string BatteryLowImage = "battery_yellow.svg";

        private string _batteryImage;
        private string _batteryStatusText;
        private string _modelNameText;
        private string _modelNumberText;
        private bool _batteryMessageVisible;

        /// <summary>
        /// The getter returns this stored string, so a change notification re-reads the text made
        /// here rather than calling Localize again.
        /// </summary>
        private string _batteryMessageText = "label.battery_low".Localize();

        public MyDeviceViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // Gives the page battery values before any status event has been published.
            UpdateBatteryStatus();

            // Each ?. step lets a missing service, profile or device information fall through to
            // the "---" placeholders below.
            DeviceInformation deviceInfo = ServiceUtil.Get<IPIM>()?.SystemProfile?.DeviceInformation;
            ModelNameText = deviceInfo?.MarketingName ?? "---";
            ModelNumberText = deviceInfo?.ModelNumber ?? "---";
        }

        #region - Properties -

        public override string TitleText => "label.my_heart_device".Localize();
        public string HeartDeviceBatteryText => "label.battery_status_header".Localize();

        public String BatteryImage
        {
            get { return _batteryImage; }
            set { SetProperty(ref _batteryImage, value); }
        }
        public String BatteryStatusText
        {
            get { return _batteryStatusText; }
            set { SetProperty(ref _batteryStatusText, value); }
        }

        public String BatteryMessageText
        {
            get { return _batteryMessageText; }
            set { SetProperty(ref _batteryMessageText, value); }
        }

        public String DeviceIdentificationText => "label.device_ID".Localize();
        public string NameText => "label.name".Localize();

        public String ModelNameText
        {
            get { return _modelNameText; }
            set { SetProperty(ref _modelNameText, value); }
        }

        public string ModelText => "label.model".Localize();

        public String ModelNumberText
        {
            get { return _modelNumberText; }
            set { SetProperty(ref _modelNumberText, value); }
        }

        public bool BatteryMessageVisible
        {
            get { return _batteryMessageVisible; }
            set { SetProperty(ref _batteryMessageVisible, value); }
        }

        #endregion

        #region - Override -

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Stored texts such as BatteryStatusText keep the string they were assigned, while
        /// computed labels are localized again when bindings re-read them.
        /// </summary>
        public override void RepopulateText()
        {
            base.RepopulateText();
            RaisePropertyChanged(nameof(HeartDeviceBatteryText));
            RaisePropertyChanged(nameof(BatteryStatusText));
            RaisePropertyChanged(nameof(BatteryMessageText));
            RaisePropertyChanged(nameof(DeviceIdentificationText));
            RaisePropertyChanged(nameof(NameText));
            RaisePropertyChanged(nameof(ModelText));
        }

        protected override void SubscribeToEvents()
        {
            base.SubscribeToEvents();
            // ThreadOption.UIThread runs the handler on the UI thread, so the setters raise
            // PropertyChanged there; false makes Prism hold only a weak reference to this
            // subscriber.
            EventService.Subscribe<DeviceBatteryStatusChangedEvent>(UpdateBatteryStatus, ThreadOption.UIThread, false);
        }

        protected override void UnsubscribeFromEvents()
        {
            base.UnsubscribeFromEvents();
            // Passing the same method group matches the delegate registered in SubscribeToEvents,
            // because delegates compare equal by target and method.
            EventService.Unsubscribe<DeviceBatteryStatusChangedEvent>(UpdateBatteryStatus);
        }
        #endregion

        #region - Public Methods -
        public void UpdateBatteryStatus()
        {
            // All three outputs come from one flag: true gives the yellow image, "label.low" and a
            // visible message; false gives green, "label.good" and a hidden message.
            BatteryImage = DeviceService.DeviceAtERI ? BatteryLowImage : BatteryGoodImage;
            BatteryStatusText = DeviceService.DeviceAtERI ? "label.low".Localize() : "label.good".Localize();
            BatteryMessageVisible = DeviceService.DeviceAtERI;
        }
        #endregion
    }
}
