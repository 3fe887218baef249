using Android.Bluetooth;
using Android.Content;
using Cytebex.Services.Platform.Logging;
using System.Reflection;

namespace PatientApp.Droid.BroadcastReceivers
{
	/// <summary>
	/// Registered at runtime by MainService with the bond-state filter, beside the Bluetooth state
	/// receiver. It logs each bond change with the device and the previous and new bond state; the
	/// pairing itself acts on the same broadcast in DordaTec's receiver.
	/// </summary>
	public class BluetoothBondChangeReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			// A missing extra yields int.MinValue, which names no Bond value and is logged as that
			// number.
			var device = intent.GetParcelableExtra(BluetoothDevice.ExtraDevice) as BluetoothDevice;
			var previousBondState = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraPreviousBondState, int.MinValue);
			var bondState = (Bond)intent.GetIntExtra(BluetoothDevice.ExtraBondState, int.MinValue);

			Log.Info(LogEnum.BLUETOOTH, MethodBase.GetCurrentMethod(), device?.Address, previousBondState, bondState);
		}
	}
}
