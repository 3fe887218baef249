using Cytebex.Services.Platform.Event;

namespace PatientApp.Features.Base
{
    /// <summary>
    /// Event being fired when the compatibility state changed; the payload is the new state
    /// ("warn", "block" or empty)
    /// </summary>
    public class UpdateCompatibilityEvent : BaseEvent<string> { }

    /// <summary>
    /// Event being fired when the terms and conditions must be accepted (again)
    /// </summary>
    public class UpdateTermsEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the app's language or strings changed
    /// </summary>
    public class LanguageChangedEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when location services were switched on (true) or off (false)
    /// </summary>
    public class LocationServicesStateChangeEvent : BaseEvent<bool> { }

    /// <summary>
    /// Event being fired when background app refresh was allowed (true) or denied (false)
    /// </summary>
    public class BackgroundAppRefreshStateChangeEvent : BaseEvent<bool> { }

    /// <summary>
    /// Event being fired when background data was restricted (true) or allowed (false)
    /// </summary>
    public class RestrictedBackgroundStatusStateChangeEvent : BaseEvent<bool> { }

    /// <summary>
    /// Event being fired when the permission requests ended and battery optimization may be checked
    /// </summary>
    public class BatteryOptimizationCheckEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the bond with the heart device was lost and the patient is asked to pair again
    /// </summary>
    public class ShowHeartDeviceUnpairedDialogEvent : BaseEvent { }
}
