/*
 * Handles GATT callbacks for the connection to the current device and moves the connect sequence
 * forward through them. A successful connection calls OnDriverConnected and then either requests
 * the MTU from the session attribute or starts service discovery. OnMtuChanged records the agreed
 * MTU and starts discovery. OnServicesDiscovered stores the two application characteristics in
 * AndroidDeviceManager's static fields, settles the bond status and writes the notification
 * descriptor, and a successful write of that descriptor calls OnConnected. Notifications on the
 * non-secure characteristic go to OnDataRead, and write completions wake WaitForWriteResponse
 * through the shared gattcallbacklock monitor.
 */
using Android.Bluetooth;
using Android.OS;
using Android.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using static DordaTec.BLECommProxyTrace;

namespace DordaTec
{
    internal class AndroidBleGattCallback : BluetoothGattCallback
    {
        DeviceManagerInternal DEVICE_MANAGER = DeviceManagerInternal.Instance;
        private AndroidDeviceManager androidDeviceManager = AndroidDeviceManager.Instance;

        /// <summary>
        /// Static, so every callback instance and every writer share one monitor;
        /// OnCharacteristicWrite pulses it and WaitForWriteResponse waits on it.
        /// </summary>
        internal static readonly object gattcallbacklock = new object();

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
        {
            BLECommProxyTrace.TraceInfo("OnMtuChanged status = " + status + ", mtu = " + mtu, TraceListener.SecurityEventType.DISPOSITION);
            base.OnMtuChanged(gatt, mtu, status);
            // Discovery starts whatever the exchange status, so a failed MTU exchange still lets
            // the connection proceed with effective_mtu left as it was.
            if (!gatt.DiscoverServices())
            {
                BLECommProxyTrace.TraceWarning("DiscoverServices returned false!");
            }

            // only update if the MTU exchange succeeded.
            if (status == GattStatus.Success && DeviceManagerInternal.currentDevice != null)
            {
                DeviceManagerInternal.currentDevice.effective_mtu = mtu;
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            BLECommProxyTrace.TraceDebug("onServicesDiscovered status = " + status);

            try
            {
                // A failed discovery status ends here with no further step and no log beyond the
                // debug line above.
                if (status == GattStatus.Success)
                {
                    BluetoothGattService service = null;
                    if (DeviceManagerInternal.currentDevice != null)
                    {
                        // Only ICM or NGQ devices look up the application service; any other name
                        // leaves service null and takes the warning branch.
                        if (DeviceManagerInternal.currentDevice.Name.Equals(Constants.NGQDeviceName) ||
                            DeviceManagerInternal.currentDevice.Name.Equals(Constants.ICMDeviceName))
                        {
                            service = gatt.GetService(AndroidDeviceManager.AppServiceUUID);
                        }
                    }

                    if (service != null)
                    {
                        AndroidDeviceManager.nonSecureWrite = service.GetCharacteristic(AndroidDeviceManager.nonSecureUUID);
                        AndroidDeviceManager.secureWrite = service.GetCharacteristic(AndroidDeviceManager.secureUUID);
                        // The secure characteristic may be absent and is logged only when found,
                        // while the non-secure one is logged as it is, even if null.
                        if (AndroidDeviceManager.secureWrite != null)
                        {
                            BLECommProxyTrace.TraceInfo("OnServicesDiscovered SecureWrite = " + AndroidDeviceManager.secureWrite, TraceListener.SecurityEventType.DISPOSITION);
                        }
                        BLECommProxyTrace.TraceInfo("OnServicesDiscovered NonSecureWrite = " + AndroidDeviceManager.nonSecureWrite, TraceListener.SecurityEventType.DISPOSITION);

                        // check bond
                        if (DeviceManagerInternal.currentDevice != null)
                        {
                            // The bond counts as confirmed only when the local bond check returns
                            // Success and the device entry also reports BondExists; anything else
                            // sets the status to NONE.
                            if (AndroidDeviceManager.Instance.LocalBondExists(DeviceManagerInternal.currentDevice) == CommProxyStatus.Success &&
                                DeviceManagerInternal.currentDevice.BondExists)
                            {
                                // We need to wait a bit before automatic secure read/write
                                // This allows sometime after android reports the bond result until encyption actually occurs
                                Stopwatch stopWatch = Stopwatch.StartNew();
                                int timeoutMs = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.LinkEncryptionYieldTimeout);
                                // Blocks this callback thread for the session's link-encryption
                                // yield time, in milliseconds, before the bond is marked
                                // confirmed.
                                Thread.Sleep(timeoutMs);

                                stopWatch.Stop();

                                // Example: with a 1000 ms timeout, a measured sleep above 1100 ms
                                // is logged as a warning; the bond status is set either way.
                                if (stopWatch.ElapsedMilliseconds > (1.1 * timeoutMs))
                                {
                                    BLECommProxyTrace.TraceWarning("Time elapsed exceeds 110% of delay. Time elapsed: " + stopWatch.ElapsedMilliseconds + ", Delay is: " + timeoutMs);
                                }

                                BLECommProxyTrace.TraceInfo("Android OS bonded, LinkEncryption yield timeout [" + timeoutMs + "]", TraceListener.SecurityEventType.DISPOSITION);
                                DeviceManagerInternal.currentDevice.bondStatus = DeviceEntryInternal.bondStatusEnum.BondConfirmed;
                            }
                            else
                            {
                                DeviceManagerInternal.currentDevice.bondStatus = DeviceEntryInternal.bondStatusEnum.NONE;
                            }
                        }

                        // Enable Non-Secure Notify to start read async
                        if (!gatt.SetCharacteristicNotification(AndroidDeviceManager.nonSecureWrite, true))
                        {
                            BLECommProxyTrace.TraceWarning("Failed to SetCharacteristicNotification");
                        }

                        BluetoothGattDescriptor descriptor =
                                    AndroidDeviceManager.nonSecureWrite.GetDescriptor(androidDeviceManager.characteristicUpdateNotificationDescriptor);
                        // Copies EnableNotificationValue into a new array that becomes the
                        // descriptor value.
                        List<byte> desvalue = new List<byte>(BluetoothGattDescriptor.EnableNotificationValue);

                        descriptor.SetValue(desvalue.ToArray());
                        // WriteDescriptor only queues the write; its outcome arrives in
                        // OnDescriptorWrite.
                        if (!gatt.WriteDescriptor(descriptor))
                        {
                            BLECommProxyTrace.TraceWarning("Failed to write WriteDescriptor");
                        }

                        // async callback OnDiscriptorWrite -> AndroidDeviceManager.onConnected
                    }
                    else
                    {
                        // Reached when the application service was not found; this branch only
                        // logs.
                        BLECommProxyTrace.TraceWarning("Disconnect after MTU Exchange");
                    }
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + " " + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }

        /// <summary>
        /// Only successful reads are forwarded; failed RSSI reads are dropped without a log.
        /// </summary>
        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
            try
            {
                if (status == GattStatus.Success)
                {
                    BLECommProxyTrace.TraceDebug("onReadRemoteRssi: rssi[" + rssi + "]");

                    // Pass on to device manager
                    androidDeviceManager.OnProxyRssiUpdate(rssi);
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }

        /// <summary>
        /// Monitor.Wait needs the caller to already hold gattcallbacklock, or it throws
        /// SynchronizationLockException. It returns on a PulseAll from OnCharacteristicWrite or
        /// after 1000 ms, and its result is discarded, so a caller cannot tell a completed write
        /// from a timeout.
        /// </summary>
        public void WaitForWriteResponse()
        {
            System.Threading.Monitor.Wait(gattcallbacklock, 1000);
        }

        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            try
            {
                byte[] data = characteristic.GetValue();

                BLECommProxyTrace.TraceDebug("RX <= length " + data.Length + " [ " + Utilities.ByteArrayToHexString(data) + " ]", TraceListener.SecurityEventType.DISPOSITION);

                if (DeviceManagerInternal.currentDevice != null)
                {
                    // Bytes from every notifying characteristic count toward rxThroughputBytes,
                    // but only non-secure ones reach OnDataRead; with no current device the data
                    // is logged and dropped.
                    DeviceManagerInternal.currentDevice.rxThroughputBytes += data.Length;

                    if ((characteristic.Uuid).Equals(AndroidDeviceManager.nonSecureUUID))
                    {
                        androidDeviceManager.OnDataRead(data);
                    }
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }

        // We call gatt.discovereServices when state is 2 - BluetoothGatt.STATE_CONNECTED
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            BLECommProxyTrace.TraceInfo("onConnectionStateChange status[" + status + "], newState[" + newState + "]");

            try
            {
                // A null gatt is logged and ignored before any state handling.
                if (gatt == null)
                {
                    BLECommProxyTrace.TraceWarning("onConnectionStateChange :: Gatt is null");
                    return;
                }

                if (status == GattStatus.Success)
                {
                    if (newState == ProfileState.Connected)
                    {
                        // notify done Android connected
                        androidDeviceManager.OnDriverConnected();

                        // Example: if the attribute does not exceed Constants.ATT_MTU_DEFAULT, no
                        // exchange is made and discovery starts here; otherwise discovery is left
                        // to OnMtuChanged.
                        int mtu = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.ATT_MTU);

                        BLECommProxyTrace.TraceInfo("SessionAttribute MTU [" + mtu + "]", TraceListener.SecurityEventType.DISPOSITION);

                        // if session attribute mtu is set, request mtu exchange
                        if (mtu > Constants.ATT_MTU_DEFAULT)
                        {
                            if (!gatt.RequestMtu(mtu))
                            {
                                BLECommProxyTrace.TraceWarning("GATT RequestMtu Failed!");
                            }
                        }
                        else if (!gatt.DiscoverServices())
                        {
                            BLECommProxyTrace.TraceWarning("GATT DiscoverServices Failed!");
                        }
                    }
                    else if (newState == ProfileState.Disconnected)
                    {
                        // A disconnect is passed on with its status whether the status is Success
                        // or a failure.
                        androidDeviceManager.OnDisconnected(status);
                    }
                }
                else
                {
                    // With a failure status only a Disconnected state is acted on; a Connected
                    // state reported with an error is ignored.
                    if (newState == ProfileState.Disconnected)
                    {
                        androidDeviceManager.OnDisconnected(status);
                    }
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            // notify WaitForWriteResponse that callback done so we can write next
            lock (gattcallbacklock)
            {
                // PulseAll wakes every thread waiting in WaitForWriteResponse, whatever the write
                // status.
                System.Threading.Monitor.PulseAll(gattcallbacklock);
            }
        }

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            try
            {
                if (status == GattStatus.Success)
                {
                    // Only a successful write of the non-secure characteristic's descriptor
                    // completes the connection; the UUIDs are compared as Java objects, by value.
                    if (((Java.Lang.Object)descriptor.Characteristic.Uuid).Equals(AndroidDeviceManager.nonSecureWrite.Uuid))
                    {
                        androidDeviceManager.OnConnected();
                    }
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace, TraceListener.SecurityEventType.DISPOSITION);
            }
        }
    }
}
