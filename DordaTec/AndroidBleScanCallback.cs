/*
 * Filters BLE scan results down to devices named as the ICM or NGQ product and passes each match's
 * device, RSSI and raw scan record to AndroidDeviceManager.OnDeviceFound. A scan failure ends
 * device discovery through DeviceManagerInternal with BleSystemError.
 */
using Android.Bluetooth.LE;

namespace DordaTec {
    public class AndroidBleScanCallback : ScanCallback
    {
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            try
            {
                // Results with a null or empty device name are skipped before the name comparison.
                if (result != null && result.Device.Name != null && result.Device.Name != "")
                {
                    if (result.Device.Name == Constants.ICMDeviceName || result.Device.Name == Constants.NGQDeviceName)
                    {
                        BLECommProxyTrace.TraceDebug("onScanResult: MacAddress(" + result.Device.Address + "), scan record(" + Utilities.ByteArrayToHexString(result.ScanRecord.GetBytes()) + ")");

                        androidDeviceManager.OnDeviceFound(result.Device, result.Rssi, result.ScanRecord.GetBytes());
                    }
                }
            }
            catch (System.Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }

        // https://developer.android.com/reference/android/bluetooth/le/ScanCallback
        // If multiple callbackTypes are requested, result is only sent once. So it's enough to call ErrorRecovery in OnScanFailed.
        public override void OnScanFailed ([Android.Runtime.GeneratedEnum] ScanFailure errorCode)
        {
            base.OnScanFailed (errorCode);
            BLECommProxyTrace.TraceWarning ("OnScanFailed with Error Code : " + errorCode);
            // Discovery is stopped with BleSystemError for any failure code; the code itself is
            // only logged.
            DeviceManagerInternal.Instance.stopFindDevices (CommProxyStatus.BleSystemError);
        }
    } // AndroidBleScanCallback
}
