/*
 * Hosts the app as its launcher activity: OnCreate initializes the platform service,
 * Xamarin.Essentials and Forms, builds the Prism App with an initializer that adds no
 * registrations, loads it and logs how long each step took. Lifecycle callbacks keep the rest of
 * the app in step: OnStart and OnStop switch MainService between background and foreground and
 * report the app foregrounded or backgrounded, OnResume publishes AppActivatedEvent and OnDestroy
 * AppDestroyedEvent. Runtime permissions are requested here, and a read-phone-state grant stores
 * the device identifier and sends a phone profile to the cloud. A battery-optimization prompt is
 * throttled by timestamps persisted in SystemData.
 */
using System;
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using DordaTec;
using Prism;
using Prism.Events;
using Prism.Ioc;
using Prism.Unity;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Permissions;
using Cytebex.Services.Platform.SystemMonitor;
using PatientApp.Cloud;
using PatientApp.Data;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;

using App = PatientApp.App;
using IPlatformInitializer = Prism.IPlatformInitializer;

namespace PatientApp.Droid
{
    /// <summary>
    /// SingleTop makes a relaunch of a running top instance arrive in OnNewIntent instead of
    /// creating a new activity, and orientation and screen-size changes are handled without
    /// recreating the activity.
    /// </summary>
    [Activity(Name = "com.cytebex.crm.ngq.patient.MainActivity", Exported = true,
              Label = "myMerlinPulse™", Icon = "@drawable/launcher_icon", Theme = "@style/MainTheme", MainLauncher = true,
              LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize), ResizeableActivity = false)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        const string ActionLocaleSettings = "android.settings.LOCALE_SETTINGS";

        const int LanguageRequestCode = 50;
        /// <summary>
        /// Matched in OnRequestPermissionsResult to recognize the read-phone-state request.
        /// </summary>
        const int PhoneReadRequestCode = 200;


        /// <summary>
        /// Resolved when the activity is constructed, so ServiceUtil must already be able to supply
        /// IPermissions by then.
        /// </summary>
        private readonly IPermissions permissionService = ServiceUtil.Get<IPermissions>();

        #region Activity/App Events

        protected override void OnCreate(Bundle bundle)
        {
            Log.Debug(LogEnum.AND_MAIN_ACTIVITY_CREATE);

            // Wall-clock start for the total; the stopwatch is restarted after each step so each
            // captured value holds only that step's milliseconds.
            DateTimeOffset beginning = DateTimeOffset.UtcNow;
            var sw = Stopwatch.StartNew();

            // Assigned before base.OnCreate so they are in place when the base activity sets up
            // its layout.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(bundle);

            var tempTime = sw.ElapsedMilliseconds;
            sw.Restart();

            // InitializePlatform - required for BleCommProxy
            AndroidPlatformService.InitializePlaform();

            var bleCommProxyInitializationTime = sw.ElapsedMilliseconds;
            sw.Restart();

            Xamarin.Essentials.Platform.Init(this, bundle);
            Xamarin.Forms.Forms.Init(this, bundle);

            var xamarinFormsInit = sw.ElapsedMilliseconds;
            sw.Restart();

            var initializer = new AndroidInitializer();
            var initFields = sw.ElapsedMilliseconds;
            sw.Restart();

            var app = new App(initializer);
            var initperf = sw.ElapsedMilliseconds;
            sw.Restart();

            LoadApplication(app);
            var loadApp = sw.ElapsedMilliseconds;
            sw.Stop();


            // Logs the total since beginning, then the base.OnCreate, Forms init, initializer
            // construction, App construction and LoadApplication times; the cast that follows
            // relies on PrismApplication.Current being the App just loaded.
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_LOAD_PERF, args: new object[] { DateTimeOffset.UtcNow.Subtract(beginning).TotalMilliseconds, tempTime, xamarinFormsInit, initFields, initperf, loadApp });
            ((App)PrismApplication.Current).IsLaunchingToForeground = true;
            // Lets other code trigger the battery-optimization check on the UI thread; OnDestroy
            // removes the same handler.
            ServiceUtil.Get<IEvent>().Subscribe<BatteryOptimizationCheckEvent>(IgnoringBatteryOptimizationCheck, ThreadOption.UIThread);

            if (ServiceUtil.Get<IConfiguration>().IsCytebexPhone)
            {
                // The returned flag is not used; a grant that arrives later is handled in
                // OnRequestPermissionsResult.
                CheckAndRequestPhoneReadStatePermisssion();
            }
        }

        protected override void OnNewIntent(Android.Content.Intent? intent)
        {
            base.OnNewIntent(intent);
            if (intent != null)
            {
                // Only logs the notification extras: "id" read as an int and "title", each "n/a"
                // when absent.
                var notifyAction = ((intent.Extras != null && intent.Extras.ContainsKey("id")) ? intent.Extras.GetInt("id").ToString() : "n/a");
                var notifyTitle = ((intent.Extras != null && intent.Extras.ContainsKey("title") && intent.Extras.GetString("title") != null) ? intent.Extras.GetString("title") : "n/a");
                Log.Info(LogEnum.AND_MAIN_ACTIVITY_ON_NEW_INTENT, args: new object[] { notifyAction, notifyTitle });
            }
        }

        protected override void OnStart()
        {
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_START);
            // MainService is switched before base.OnStart, and OnStop reverses it before
            // base.OnStop.
            MainService.Background(this);
            base.OnStart();
            if (permissionService.IsAndroid13OrGreater &&
                permissionService.CheckStatus(AppPermission.PostNotification)
                != PermissionStatus.Granted)
            {
                // Not awaited, so OnStart carries on while the request is pending.
                permissionService.RequestAsync(AppPermission.PostNotification);
            }

            PatientApplication.SharedInstance.OnForegrounded();
        }

        protected override void OnResume()
        {
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_RESUME);
            base.OnResume();
            this.Window.SetBackgroundDrawable((Drawable?)null);
            
            // No stored display time means the check has never run; that first call records the
            // time and may prompt, after which later resumes skip it and only
            // BatteryOptimizationCheckEvent triggers it.
            if(!Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime.HasValue)
            {
                //is first launch
                IgnoringBatteryOptimizationCheck();
            }
            ServiceUtil.Get<IEvent>().Publish<AppActivatedEvent>();
        }

        protected override void OnPause()
        {
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_PAUSE);
            base.OnPause();
        }

        protected override void OnStop()
        {
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_STOP);
            PatientApplication.SharedInstance.OnBackgrounded();
            MainService.Foreground(this);
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_DESTROY);
            // Unsubscribed before AppDestroyedEvent is published and before base teardown,
            // matching the subscription made in OnCreate.
            ServiceUtil.Get<IEvent>().Unsubscribe<BatteryOptimizationCheckEvent>(IgnoringBatteryOptimizationCheck);
            ServiceUtil.Get<IEvent>().Publish<AppDestroyedEvent>();
            base.OnDestroy();
            Log.Info(LogEnum.AND_MAIN_ACTIVITY_DESTROY_COMPLETE);
        }

        #endregion

        #region Call Result

        protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent? data)
        {

        }

        #endregion

        #region Activity Permissions

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [global::Android.Runtime.GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            var permissionService = ServiceUtil.Get<IPermissions>();

            // Every result goes to the shared permissions service first; only then is the
            // read-phone request code checked.
            permissionService.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            try
            {
                if (requestCode == PhoneReadRequestCode)
                {
                    // Index 0 is the single permission requested with PhoneReadRequestCode; an
                    // empty result array throws here and the catch logs it.
                    if (grantResults[0] == global::Android.Content.PM.Permission.Granted)
                    {
                        SendPhoneProfileWithIMEINumber();                        
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error(LogEnum.AND_MAIN_ACTIVITY_PERMISSION_RESULT, ex);
            }
        }

        /// <summary>
        /// Copies the configured UniqueDeviceIdentifier into the stored phone data as IMEINumber,
        /// saves it, then sends a PhoneProfileChange with the auto-time setting and the upgrade
        /// status, using AppSwUpgradeNA when none is stored.
        /// </summary>
        private void SendPhoneProfileWithIMEINumber()
        {
            Log.Verify(LogEnum.AND_UPDATE_PHONE_PROFILE);
            var phoneData = Repository.Get<IPhoneDAO>().CurrentPhoneData;

            // first lets add the device number to the phone data as [IMEI number]
            phoneData.IMEINumber = ServiceUtil.Get<IConfiguration>().UniqueDeviceIdentifier;
            Repository.Get<IPhoneDAO>().UpdatePhoneData(phoneData);

            var phoneProfileChangeALE = new Cloud.IoTHubMessages.PhoneProfileChange(phoneData, ServiceUtil.Get<IConfiguration>().AutoTimeSetting(), phoneData.AppSwUpgradeStatus ?? Cloud.IoTHubMessages.ResultCode.AppSwUpgradeNA);
            // Not awaited, so the permission callback returns before the message is sent.
            TaskUtil.FireAndForget(() => ServiceUtil.Get<ICloud>().EnqueueAndSend(phoneProfileChangeALE));
        }

        /// <summary>
        /// Returns true when READ_PHONE_STATE is already granted or the OS is below M; when a
        /// request is issued, or an exception is logged, it returns false and any grant arrives
        /// later with PhoneReadRequestCode.
        /// </summary>
        bool CheckAndRequestPhoneReadStatePermisssion()
        {
            var hasPermissionsAlready = false;
            try
            {
                if(CheckSelfPermission(Android.Manifest.Permission.ReadPhoneState) !=
                   Android.Content.PM.Permission.Granted)
                {
                    if((int)Android.OS.Build.VERSION.SdkInt >= (int)Android.OS.BuildVersionCodes.M) // runtime permissions were introducied in M
                    {
                        string[] phoneStatePermission = { Android.Manifest.Permission.ReadPhoneState };
                        RequestPermissions(phoneStatePermission, PhoneReadRequestCode);
                    }
                    else
                    {
                        hasPermissionsAlready = true;
                        Log.Info(LogEnum.AND_READ_PHONE_PERMISSION_NOTREQUIRED, args: new object[] { Android.OS.Build.VERSION.SdkInt.ToString() });
                        //this is oldOS - we dont need to request as in old OS app is already granted all permsisions requested in the manfesto
                    }
                }
                else
                {
                    // we have permission
                    hasPermissionsAlready = true;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(LogEnum.AND_READ_PHONE_PERMISSION_REQUEST_ERROR, ex);

            }
            return hasPermissionsAlready;
        }
        #endregion

        #region Check Services

        void RestrictedBackgroundStatusCheck()
        {
            // The user can change the restricted data usage on a per-app basis in Android when the device is on Data Saver mode
            // This code determines whether this app is enabled/disabled
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.N)
            {
                var connectivityManager = GetSystemService(Context.ConnectivityService) as ConnectivityManager;

                if (connectivityManager != null)
                {
                    // Only Enabled, meaning this app is restricted, shows the notification;
                    // Whitelisted and Disabled both cancel it.
                    if (connectivityManager.RestrictBackgroundStatus == RestrictBackgroundStatus.Enabled)
                    {
                        NotificationFactory.ShowNotification(NotificationFactory.RestrictedBackgroundStatus);
                    }
                    else
                    {
                        NotificationFactory.CancelNotification(NotificationFactory.RestrictedBackgroundStatus);
                    }
                }
                else
                {
                    Log.Error(LogEnum.AND_MAIN_ACTIVITY_BACKGROUNDDATA_EX);
                }
            }
        }

        /// <summary>
        /// Chooses whether to open the system battery-optimization prompt, from two SystemData
        /// fields: the last display time and ShouldCheckBatteryOptimization. With no time stored it
        /// records now and goes on; with the flag null or true it clears the flag, records now and
        /// goes on; otherwise it goes on only when the remote interval has passed and setup is
        /// complete. Each path that goes on saves the new time before the prompt.
        /// </summary>
        void IgnoringBatteryOptimizationCheck()
        {
            // A null remote interval becomes 0, which makes displayDate null below; the lifted
            // comparison with null is false, so in that case the redisplay branch always skips.
            var batteryOptimizationCheckInterval = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.BatteryOptimizationRedisplayInterval ?? 0; //minutes
            
            var lastDate = Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime;

            if(lastDate == null)
            {
                Log.Info(LogEnum.AND_MAIN_ACTIVITY_BATTERY_OPTIMIZATION_FIRST_LAUNCH);
                Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime = DateTime.UtcNow;
                Repository.Get<ISystemDAO>().Save();
            }
            else if(Repository.Get<ISystemDAO>().SystemData.ShouldCheckBatteryOptimization ?? true)
            {
                Log.Info(LogEnum.AND_MAIN_ACTIVITY_BATTERY_OPTIMIZATION_TERMS_ACCEPTED);
                Repository.Get<ISystemDAO>().SystemData.ShouldCheckBatteryOptimization = false;
                Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime = DateTime.UtcNow;
                Repository.Get<ISystemDAO>().Save();
            }
            else
            {
                // Worked case: an interval of 1440 with last display T gives T plus 24 hours; a
                // call before then is skipped, a later one with setup complete records the time
                // and continues to the prompt.
                var displayDate = batteryOptimizationCheckInterval > 0
                    ? Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime?.Add(TimeSpan.FromMinutes(batteryOptimizationCheckInterval))
                    : null;

                if (displayDate <= DateTime.UtcNow && Repository.Get<IAppDAO>().AppData.SetupComplete)
                {
                    Log.Info(LogEnum.AND_MAIN_ACTIVITY_BATTERY_OPTIMIZATION_INTERVAL_ELAPSED);
                    Repository.Get<ISystemDAO>().SystemData.IgnoreBatteryOptimizationDisplayDateTime = DateTime.UtcNow;
                    Repository.Get<ISystemDAO>().Save();
                }
                else
                {
                    Log.Info(LogEnum.AND_MAIN_ACTIVITY_BATTERY_OPTIMIZATION_SKIPPED);
                    return;
                }
            }
            
            // The display time is already saved here, so the attempt counts even when the
            // permission is missing or optimization is already ignored.
            if (CheckSelfPermission(Android.Manifest.Permission.RequestIgnoreBatteryOptimizations) == global::Android.Content.PM.Permission.Granted)
            {
                if (ServiceUtil.Get<ISystemMonitor>().IsIgnoringBatteryOptimizations == false)
                {
                    Log.Info(LogEnum.AND_MAIN_ACTIVITY_BATTERY_OPTIMIZATION_PROMPT);
                    //Lunch user to settings to ask them to disable battery optimization.
                    var promptIntent = new Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations); 
                    // The package: URI names this app; NewTask is needed because the activity is
                    // started from the application context, not from this activity.
                    promptIntent.SetData(Android.Net.Uri.Parse("package:" + this.ApplicationContext.PackageName));
                    promptIntent.AddFlags(ActivityFlags.NewTask);
                    this.ApplicationContext.StartActivity(promptIntent);
                }
            }
        }

        #endregion

        /// <summary>
        /// Passed to the App constructor in OnCreate; it adds nothing to the Prism container.
        /// </summary>
        private class AndroidInitializer : IPlatformInitializer
        {
            public void RegisterTypes(IContainerRegistry containerRegistry)
            {
            }
        }
    }
}
