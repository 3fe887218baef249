/*
 * Logs location provider and location mode broadcasts, then, if the LocationAlways permission is
 * granted, reads the configured location-services state and tells the rest of the app about it.
 * The state is published as a LocationServicesStateChangeEvent and mirrored by cancelling or
 * showing the LocationServicesOff notification. Services are resolved through ServiceUtil on each
 * broadcast. Only the permission and publish step sits inside the try; its exceptions are logged
 * and not rethrown.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.OS;
using Cytebex.Services.Platform;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Cytebex.Services.Platform.Permissions;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;

namespace PatientApp.Droid
{
    public class LocationProviderChangedReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Extra keys read by literal string; each extra read below falls back to "n/a" when Extras
        /// is null, the key is missing or its value is null.
        /// </summary>
        private const string EXTRA_LOCATION_ENABLED = "android.location.extra.LOCATION_ENABLED";
        private const string EXTRA_PROVIDER_ENABLED = "android.location.extra.PROVIDER_ENABLED";

        public override void OnReceive(Context? context, Intent? intent)
        {
            // Provider changes carry a provider name and its enabled flag, mode changes carry only
            // the overall enabled flag; any other action is logged as unexpected.
            if (intent.Action.Equals(LocationManager.ProvidersChangedAction))
            {
                // The extra is turned into text with ToString before logging, so a flag is logged
                // as its text form rather than as a bool.
                var newProvider = ((intent.Extras != null && intent.Extras.ContainsKey(LocationManager.ExtraProviderName) && intent.Extras.Get(LocationManager.ExtraProviderName) != null) ? intent.Extras.Get(LocationManager.ExtraProviderName).ToString() : "n/a");
                var newState = ((intent.Extras != null && intent.Extras.ContainsKey(EXTRA_PROVIDER_ENABLED) && intent.Extras.Get(EXTRA_PROVIDER_ENABLED) != null) ? intent.Extras.Get(EXTRA_PROVIDER_ENABLED).ToString() : "n/a");
                Log.Info(LogEnum.AND_LOCATION_PROVIDER_CHANGED, args: new object[] { newProvider, newState });
            }
            else if (intent.Action.Equals(LocationManager.ModeChangedAction))
            {
                var locationEnabled = ((intent.Extras != null && intent.Extras.ContainsKey(EXTRA_LOCATION_ENABLED) && intent.Extras.Get(EXTRA_LOCATION_ENABLED) != null) ? intent.Extras.Get(EXTRA_LOCATION_ENABLED).ToString() : "n/a");
                Log.Info(LogEnum.AND_LOCATION_MODE_CHANGED, args: new object[] { locationEnabled });
            }
            else
            {
                Log.Info(LogEnum.AND_LOCATION_WTF);
            }

            try
            {
                // Runs for every action; without LocationAlways nothing is published and the
                // notification is left as it was.
                if (ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.LocationAlways) == PermissionStatus.Granted)
                {
                    var eventAggregator = ServiceUtil.Get<IEvent>();
                    // The decision uses the configured state, not the extras logged above.
                    var locationServicesEnabled = ServiceUtil.Get<IConfiguration>().IsLocationServicesEnabled;

                    // Because the state changed, we need to do some descision logic based on the new state.
                    if (locationServicesEnabled)
                    {
                        Log.Info(LogEnum.AND_LOCATION_SERVICES_ON);
                        eventAggregator.Publish<LocationServicesStateChangeEvent, bool>(true);
                        NotificationFactory.CancelNotification(NotificationFactory.LocationServicesOff);
                    }
                    else
                    {
                        Log.Info(LogEnum.AND_LOCATION_SERVICES_OFF);
                        eventAggregator.Publish<LocationServicesStateChangeEvent, bool>(false);
                        NotificationFactory.ShowNotification(NotificationFactory.LocationServicesOff);
                    }
                }
                else
                {
                    Log.Info(LogEnum.AND_LOCATION_PERMISSION_OFF);
                }
            }
            catch (Exception ex)
            {
                Log.Error(LogEnum.AND_LOCATION_PROVIDER_CHANGED_EX, ex);
            }
        }
    }
}
