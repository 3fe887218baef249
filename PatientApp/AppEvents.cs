using Cytebex.Services.Platform.Event;

namespace PatientApp
{
    /// <summary>
    /// Event being fired when the app is about to be backgrounded
    /// </summary>
    public class AppBackgroundedEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the app is about to be foregrounded
    /// </summary>
    public class AppForegroundedEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the App was activated
    /// </summary>
    public class AppActivatedEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the App was destroyed
    /// </summary>
    public class AppDestroyedEvent : BaseEvent { }

    /// <summary>
    /// Event being fired when the History upload status was updated
    /// </summary>
    public class HistoryUploadStatusUpdatedEvent : BaseEvent { }
}
