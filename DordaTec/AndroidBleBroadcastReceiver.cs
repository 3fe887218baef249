/*
 * Receives Android Bluetooth broadcasts and turns them into calls on AndroidDeviceManager. Bond
 * changes for the current device, matched by name and then by address against its UUID, become
 * OnBonded(true) or OnBonded(false). The adapter switching off resets the device manager unless it
 * is already Idle. A PIN pairing request is answered by padding the current device's passkey to
 * six bytes and setting it on the requesting device. Every exception is logged, not rethrown.
 */
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Runtime;
using System.Threading;

namespace DordaTec
{
    public class AndroidBleBroadcastReceiver : BroadcastReceiver
    {
        private DeviceManagerInternal deviceManagerInternal = DeviceManagerInternal.Instance;

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                if (intent.Action == BluetoothDevice.ActionBondStateChanged)
                {
                    // A missing extra yields -1, which matches no bond state, so such an intent
                    // triggers neither OnBonded call.
                    int bondState = intent.GetIntExtra(BluetoothDevice.ExtraBondState, -1);
                    int prevbondState = intent.GetIntExtra(BluetoothDevice.ExtraPreviousBondState, -1);

                    BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);

                    // Only devices named as the ICM or NGQ product are considered; bond events for
                    // other peripherals are ignored without a log line.
                    if (device != null && (device.Name.Equals(Constants.ICMDeviceName) || device.Name.Equals(Constants.NGQDeviceName)))
                    {
                        BLECommProxyTrace.TraceInfo("OnReceive: bondstate " + bondState + " prevbondstate " + prevbondState + " intent " + intent, TraceListener.SecurityEventType.DISPOSITION);

                        // Check address
                        if ((DeviceManagerInternal.currentDevice != null && (device.Address).Equals(DeviceManagerInternal.currentDevice.UUID)))
                        {
                            // Only two transitions are reported: reaching Bonded, and falling back
                            // to None straight from Bonding, which is treated as a failed bond.
                            // Other transitions, such as entering Bonding or going from Bonded to
                            // None, are ignored.
                            if (bondState == (int)Bond.Bonded)
                            {
                                AndroidDeviceManager.Instance.OnBonded(true);
                            }
                            else if (bondState == (int)Bond.None &&
                                     prevbondState == (int)Bond.Bonding)
                            {
                                BLECommProxyTrace.TraceInfo("Android FailedToBond", TraceListener.SecurityEventType.DISPOSITION);

                                AndroidDeviceManager.Instance.OnBonded(false);
                            }
                        }
                    }
                }
                else if (intent.Action == BluetoothAdapter.ActionStateChanged)
                {
                    // It's the Bluetooth stupid!
                    State bluetoothState = (State)intent.GetIntExtra(BluetoothAdapter.ExtraState, -1);
                    BLECommProxyTrace.TraceInfo("OnReceive: BluetoothStateChanged " + bluetoothState, TraceListener.SecurityEventType.DISPOSITION);

                    // are we off?
                    if (bluetoothState == State.Off || bluetoothState == State.TurningOff) // off or going off
                    {
                        // reset DeviceManagerFSM
                        if (DeviceManagerInternal.State != DeviceManagerState.Idle)
                        {
                            // The reset is requested for both TurningOff and Off, but only while
                            // the device manager state is not Idle.
                            BLECommProxyTrace.TraceInfo("BroadcastReceiver: Bluetooth is off resetting DeviceManagerFSM", TraceListener.SecurityEventType.DISPOSITION);

                            AndroidDeviceManager.Instance.onBluetoothOff();
                        }
                        else
                        {
                            BLECommProxyTrace.TraceInfo("BroadcastReceiver: Bluetooth is off", TraceListener.SecurityEventType.DISPOSITION);
                        }
                    }
                    else if (bluetoothState == State.On)
                    {
                        BLECommProxyTrace.TraceInfo("BroadcastReceiver: Bluetooth is now on [" + bluetoothState + "]", TraceListener.SecurityEventType.DISPOSITION);
                    }
                }
                else if (intent.Action == BluetoothDevice.ActionPairingRequest)
                {
                    BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // A missing variant extra gives -1, so only an explicit PIN variant is
                    // answered here; every other variant is only logged.
                    int type = intent.GetIntExtra(BluetoothDevice.ExtraPairingVariant, -1);
                    BLECommProxyTrace.TraceInfo("Pairing Request Received " + type, TraceListener.SecurityEventType.DISPOSITION);

                    // we can only do the simplest level of pairing one passkey
                    if (type == (int)PairingVariant.Pin)
                    {
                        // Calls waitForPasskeyUpdate on the current device and then sleeps 500 ms
                        // before reading its passKeyBytes, and both block the thread delivering
                        // this broadcast.
                        DeviceManagerInternal.currentDevice.waitForPasskeyUpdate();
                        Thread.Sleep(500);

                        // format passkey
                        byte[] passKeyBytes = { 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };
                        byte[] pinCode = DeviceManagerInternal.currentDevice.passKeyBytes;
                        // Right-aligns the passkey in the six-byte buffer, leaving the 0x30 filler
                        // in front. Example: a 4-byte passkey is copied to index 6 - 4 = 2, so
                        // bytes 0 and 1 keep 0x30. A passkey longer than six bytes gives a
                        // negative index, Array.Copy throws, and the catch below logs it without
                        // setting a PIN.
                        System.Array.Copy(pinCode, 0, passKeyBytes, 6 - pinCode.Length, pinCode.Length);

                        if (passKeyBytes != null)
                        {
                            BLECommProxyTrace.TraceInfo("BleBroadcastReceiver: setting passkey", TraceListener.SecurityEventType.DISPOSITION);
                            // A null device from the intent skips SetPin without any error.
                            device?.SetPin(passKeyBytes);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + " " + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        } // onReceive
    }
}
