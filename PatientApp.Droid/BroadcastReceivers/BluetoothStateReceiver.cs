/*
 * Reacts to Bluetooth adapter state broadcasts. When the adapter turns on, it publishes
 * BluetoothEnabledEvent and removes the Bluetooth-off notification. When it turns off, it
 * publishes BluetoothDisabledEvent and shows that notification.
 */
using Android.Bluetooth;
using Android.Content;
using Cytebex.Services.IMD.Communication;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Event;
using Cytebex.Services.Platform.Logging;
using Java.Lang;
using PatientApp.Features.Shared;
using System.Reflection;

namespace PatientApp.Droid.BroadcastReceivers
{
	public class BluetoothStateReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			// A missing state extra yields int.MinValue, which matches neither case, so only the
			// log line runs; transitional states such as TurningOn are ignored too.
			var state = (State)intent.Extras.GetInt(BluetoothAdapter.ExtraState, int.MinValue);

			Log.Info(LogEnum.BLUETOOTH, MethodBase.GetCurrentMethod(), state);
			switch(state)
			{
				case State.On:
					Event.SharedInstance.Publish<BluetoothEnabledEvent>();
					NotificationFactory.CancelNotification(NotificationFactory.BluetoothOff);
					break;

				case State.Off:
					Event.SharedInstance.Publish<BluetoothDisabledEvent>();
					NotificationFactory.ShowNotification(NotificationFactory.BluetoothOff);
					break;
			}
		}
	}
}
