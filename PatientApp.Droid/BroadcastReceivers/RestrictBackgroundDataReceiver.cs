/*
 * On Android N and later, mirrors the user's background data restriction into a notification and
 * publishes a RestrictedBackgroundStatusStateChangeEvent.
 */
using Android.Content;
using Android.Net;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using PatientApp.Features.Base;
using PatientApp.Features.Shared;
using System.Reflection;
using Java.Lang;

namespace PatientApp.Droid.BroadcastReceivers
{
	public class RestrictBackgroundDataReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			// RestrictBackgroundStatus exists only from API 24, so on older versions the broadcast
			// is ignored entirely.
			if(Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
			{
				Log.Info(LogEnum.RESTRICT_BACKGROUND_DATA, MethodBase.GetCurrentMethod());

				// Check user restriction
				ConnectivityManager connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);

				// Only Enabled shows the notification; Whitelisted and Disabled both cancel it,
				// because the app is then not restricted.
				if(connectivityManager.RestrictBackgroundStatus == RestrictBackgroundStatus.Enabled)
				{
					NotificationFactory.ShowNotification(NotificationFactory.RestrictedBackgroundStatus);
				}
				else
				{
					NotificationFactory.CancelNotification(NotificationFactory.RestrictedBackgroundStatus);
				}

				// The published flag comes from configuration, not from the status just read here.
				ServiceUtil.Get<IEvent>().Publish<RestrictedBackgroundStatusStateChangeEvent, bool>(ServiceUtil.Get<IConfiguration>().IsRestrictBackgroundDataEnabled);
			}
		}
	}
}
