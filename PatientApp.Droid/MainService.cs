/*
 * Keeps the patient app alive as an Android started service that can run in the foreground with an
 * ongoing notification. The static Foreground, Background and Stop helpers send intents carrying
 * custom actions, and OnStartCommand uses that action to enter the foreground, leave it, or stop
 * the service. OnCreate starts the application if needed, creates the notification channel on API
 * 26 and later, subscribes to the bond-lost event, and registers broadcast receivers, which
 * OnDestroy unregisters and disposes. When the system restarts the sticky service with no action,
 * it returns to the foreground only if setup is complete and the app is in the background.
 */
using System;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using PatientApp.Cloud.IoTHubMessages;
using PatientApp.Data;
using PatientApp.Droid.BroadcastReceivers;

namespace PatientApp.Droid
{
    /// <summary>
    /// Not exported, so only this app can start the service.
    /// </summary>
    [Service(Name = "com.cytebex.ngq.patient.MainService", Enabled = true, Exported = false)]
    public class MainService : Service
    {
        #region Constants
        /// <summary>
        /// The same channel ID is used to create the channel and to build the notification, and on
        /// API 26 and later a notification must name an existing channel.
        /// </summary>
        private const string ChannelID = "com.cytebex.ngq.patient.AppService";
        private const string ChannelName = "Continuous Monitoring";
        /// <summary>
        /// Every StartForeground call passes this ID, so each call replaces the same notification
        /// instead of adding a new one.
        /// </summary>
        private const int ServiceRunningNotificationID = 10000;
        /// <summary>
        /// The static helpers set these actions and OnStartCommand compares against them, so they
        /// must stay in step.
        /// </summary>
        private const string ActionForeground = "com.cytebex.ngq.patient.MainService.FOREGROUND";
        private const string ActionBackground = "com.cytebex.ngq.patient.MainService.BACKGROUND";
        private const string ActionStop = "com.cytebex.ngq.patient.MainService.STOP";
        #endregion Constants

        #region Fields
        /// <summary>
        /// Each receiver is registered in OnCreate and unregistered in OnDestroy for the life of
        /// the service.
        /// </summary>
        private BroadcastReceiver _bluetoothStateReceiver = new BluetoothStateReceiver();
        private BroadcastReceiver _bluetoothBondChangeReceiver = new BluetoothBondChangeReceiver();
        private BroadcastReceiver _locationProviderChangedReceiver = new LocationProviderChangedReceiver();
        private BroadcastReceiver _restrictBackgroundDataReceiver = new RestrictBackgroundDataReceiver();
        private BroadcastReceiver _systemMonitorChangedReceiver = new SystemMonitorChangedReceiver();
        #endregion Fields

        #region Start/Stop Methods
        /// <summary>
        /// Does nothing until setup is complete. StartForegroundService obliges the service to call
        /// StartForeground soon after, which the ActionForeground branch does.
        /// </summary>
        public static void Foreground(Context context)
        {
            if (Repository.Get<IAppDAO>().AppData.SetupComplete)
            {
                Intent startIntent = new Intent(context, typeof(MainService));
                startIntent.SetAction(ActionForeground);
                ContextCompat.StartForegroundService(context, startIntent);
            }
        }

        /// <summary>
        /// Uses a plain StartService because the service only drops its foreground state here.
        /// StopForeground(true) also removes the notification.
        /// </summary>
        public static void Background(Context context)
        {
            Intent startIntent = new Intent(context, typeof(MainService));
            startIntent.SetAction(ActionBackground);
            context.StartService(startIntent);
        }

        /// <summary>
        /// Routed through OnStartCommand rather than StopService, so that the stop is logged and
        /// the foreground state is cleared before StopSelf.
        /// </summary>
        public static void Stop(Context context)
        {
            Intent stopIntent = new Intent(context, typeof(MainService));
            stopIntent.SetAction(ActionStop);
            context.StartService(stopIntent);
        }
        #endregion Start/Stop Methods

        #region Private Properties
        /// <summary>
        /// Builds a new notification on each access. It is ongoing so the user cannot swipe it away
        /// while the service runs in the foreground.
        /// </summary>
        private Notification Notification =>
            new NotificationCompat.Builder(this, ChannelID)
                .SetContentTitle("msg.text.foreground_serv_running".Localize())
                .SetOngoing(true)
                .SetSmallIcon(Resource.Drawable.ic_stat_cytebex_logo)
                .SetContentIntent(BuildIntentToShowMainActivity())
                .SetColor(ContextCompat.GetColor(this, Resource.Color.apollo_main_blue))
                .Build();
        #endregion Private Properties

        #region Overrides
        public override void OnCreate()
        {
            Log.Info(LogEnum.MainServiceCreated, memberName: nameof(OnCreate));
            // The system can create the service before the app is started, for example on a sticky
            // restart, so the application is started here first.
            PatientApplication app = PatientApplication.SharedInstance;
            if (!app.IsStarted)
            {
                app.OnStart(false);
            }

            if ((int)Build.VERSION.SdkInt >= 26)
            {
                CreateNotificationChannel();
            }

            // When a bond-lost event is raised, the private Stop overload sends ActionStop back to
            // this service.
            ServiceUtil.Get<IEvent>().Subscribe<PatientApp.PIM.BondLostEvent, ResultCode>(Stop);
            RegisterReceiver(_bluetoothStateReceiver, new IntentFilter(BluetoothAdapter.ActionStateChanged));
            RegisterReceiver(_bluetoothBondChangeReceiver, new IntentFilter(BluetoothDevice.ActionBondStateChanged));
            RegisterReceiver(_locationProviderChangedReceiver, new IntentFilter(LocationManager.ProvidersChangedAction));
            // The same receiver is registered under two filters. A single UnregisterReceiver call
            // in OnDestroy removes both.
            RegisterReceiver(_locationProviderChangedReceiver, new IntentFilter(LocationManager.ModeChangedAction));
            RegisterReceiver(_restrictBackgroundDataReceiver, new IntentFilter(Android.Net.ConnectivityManager.ActionRestrictBackgroundChanged));
            // One receiver collects several system and power actions through a single filter.
            IntentFilter systemMonitorChangedIntentFilter = new IntentFilter();
            systemMonitorChangedIntentFilter.AddAction("android.os.action.CHARGING");
            systemMonitorChangedIntentFilter.AddAction("android.os.action.DISCHARGING");
            systemMonitorChangedIntentFilter.AddAction(PowerManager.ActionPowerSaveModeChanged);
            systemMonitorChangedIntentFilter.AddAction(Android.Net.Wifi.WifiManager.WifiStateChangedAction);
            systemMonitorChangedIntentFilter.AddAction("android.net.wifi.STATE_CHANGE");
            systemMonitorChangedIntentFilter.AddAction("com.google.android.c2dm.intent.RECEIVE");
            systemMonitorChangedIntentFilter.AddAction("android.intent.action.ACTION_SHUTDOWN");
            RegisterReceiver(_systemMonitorChangedReceiver, systemMonitorChangedIntentFilter);
            base.OnCreate();
        }

        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            Log.Info(LogEnum.MainServiceStartCommand, memberName: nameof(OnStartCommand), args: intent?.Action);

            // Explicit actions come only from the static helpers. An intent with another action
            // falls through and changes nothing.
            if (intent?.Action != null)
            {
                if (intent.Action.Equals(ActionForeground, StringComparison.CurrentCulture))
                {
                    Log.Info(LogEnum.MainServiceForeground, memberName: nameof(OnStartCommand));
                    StartForeground(ServiceRunningNotificationID, Notification);
                }
                else if (intent.Action.Equals(ActionBackground, StringComparison.CurrentCulture))
                {
                    Log.Info(LogEnum.MainServiceBackground, memberName: nameof(OnStartCommand));
                    StopForeground(true);
                }
                else if (intent.Action.Equals(ActionStop, StringComparison.CurrentCulture))
                {
                    Log.Info(LogEnum.MainServiceStop, memberName: nameof(OnStartCommand));
                    StopForeground(true);
                    StopSelf();
                }
            }
            else if (Repository.Get<IAppDAO>().AppData.SetupComplete && ServiceUtil.Get<IConfiguration>().IsInBackground)
            {
                // A null action is what a sticky restart delivers. The service re-enters the
                // foreground and tells the app it is backgrounded, but only when setup is complete
                // and configuration reports that the app is in the background.
                Log.Info(LogEnum.MainServiceForeground, memberName: nameof(OnStartCommand));
                StartForeground(ServiceRunningNotificationID, Notification);
                PatientApplication.SharedInstance.OnBackgrounded();
            }

            // Sticky asks the system to recreate the service after it is killed, calling this
            // method with a null intent, which leads to the branch above.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            // Return null because this isn't a bindable service
            return null;
        }

        public override void OnDestroy()
        {
            Log.Info(LogEnum.MainServiceDestroyed, memberName: nameof(OnDestroy));
            // Unregisters exactly the receivers registered in OnCreate. Unregistering one that was
            // never registered would throw.
            UnregisterReceiver(_bluetoothStateReceiver);
            UnregisterReceiver(_bluetoothBondChangeReceiver);
            UnregisterReceiver(_locationProviderChangedReceiver);
            UnregisterReceiver(_restrictBackgroundDataReceiver);
            UnregisterReceiver(_systemMonitorChangedReceiver);
            // The receivers are disposed only after being unregistered, so the system no longer
            // holds a reference to them.
            _bluetoothStateReceiver?.Dispose();
            _bluetoothBondChangeReceiver?.Dispose();
            _locationProviderChangedReceiver?.Dispose();
            _restrictBackgroundDataReceiver?.Dispose();
            _systemMonitorChangedReceiver?.Dispose();
            base.OnDestroy();
        }
        #endregion Overrides

        #region Private Methods
        private void CreateNotificationChannel()
        {
            // High importance with vibration enabled, and Public visibility shows the full
            // notification on the lock screen.
            NotificationChannel channel = new NotificationChannel(ChannelID, ChannelName, NotificationImportance.High);
            channel.EnableVibration(true);
            channel.LockscreenVisibility = NotificationVisibility.Public;
            NotificationManager manager = (NotificationManager)GetSystemService(NotificationService);
            manager.CreateNotificationChannel(channel);
        }

        private PendingIntent BuildIntentToShowMainActivity()
        {
            // The launch intent for this app's own package opens its main activity, with the title
            // and an ID of 600 passed as extras.
            var notificationIntent = PackageManager.GetLaunchIntentForPackage(BaseContext.PackageName);
            notificationIntent.PutExtra("title", "msg.text.foreground_serv_running".Localize());
            notificationIntent.PutExtra("id", 600);
            // Request code 0 with UpdateCurrent replaces the extras of any matching pending
            // intent. Immutable keeps the receiving side from changing the intent.
            return PendingIntent.GetActivity(BaseContext, 0, notificationIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        }

        /// <summary>
        /// Matches the handler signature of the bond-lost subscription. The result code is ignored
        /// and the service is always stopped.
        /// </summary>
        private void Stop(ResultCode e)
        {
            Stop(this);
        }
        #endregion Private Methods
    }
}
