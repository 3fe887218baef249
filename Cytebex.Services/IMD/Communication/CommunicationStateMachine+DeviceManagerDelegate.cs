/*
 * Handles the DeviceManager callbacks for this state machine. DeviceFound accepts only the device
 * whose serial number or UUID matches the stored identity, drops repeats inside blankingPeriod,
 * makes the match the current deviceEntry with this instance as its delegate, and publishes
 * DeviceDiscoveredEvent on a fire-and-forget task. A scan result with no entry and a status other
 * than SpecifiedDeviceFound starts a Disconnect instead. StateChanged pulses stopFindDevicesLock
 * when the manager goes from DeviceSearch to Idle, waking StopFindDevices, which waits on that
 * lock after asking the manager to stop scanning.
 */
namespace Cytebex.Services.IMD.Communication
{
    using Cytebex.Services.Platform.Common.Extensions;
    using global::DordaTec;
    using Cytebex.Services.Platform.Logging;
    using System;
    using System.Globalization;

    public partial class CommunicationStateMachine : DeviceManagerDelegate
    {
        public void DeviceFound(DeviceManager deviceManager, DeviceEntryMsgArgs args)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(DeviceFound), args: new object[] { args.DeviceEntry?.SerialNumber, args.DeviceEntry?.UUID, args });
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            var discoveredDeviceEntry = args.DeviceEntry;
            if (IsDesiredDevice(discoveredDeviceEntry))
            {
                var currentTime = DateTimeOffset.UtcNow;
                var lastDiscovered = "n/a";

                // A null or future LastDiscovered skips the blanking check, leaves lastDiscovered
                // as "n/a" and is overwritten below.
                if (deviceServices.LastDiscovered != null && deviceServices.LastDiscovered <= currentTime)
                {
                    var timeSinceLastDiscovered = currentTime.Subtract(deviceServices.LastDiscovered.Value);

                    // Check if the time since the last discovered time is less than the blanking period
                    // and return early when the timing is still within the blanking period
                    if (timeSinceLastDiscovered < blankingPeriod)
                    {
                        return;
                    }

                    // Whole seconds since the previous accepted discovery, truncated: 12.7 s gives
                    // "12".
                    lastDiscovered = ((int)timeSinceLastDiscovered.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                }

                // Updated only for discoveries that pass the check, so the window counts from the
                // last accepted one: found at 0 s, again at 3 s (dropped), again at 6 s (accepted
                // with "6").
                deviceServices.LastDiscovered = currentTime;

                var advertisedDeviceData = ConvertToAdvertisedDeviceData(args.JunoAlertStatus);
                deviceEntry = discoveredDeviceEntry;
                deviceEntry.Delegate = this;
                // Advertised model number and DimVersion are copied only while not bonded; once
                // bonded the stored values stay, though Connected can still overwrite DimVersion.
                if (!deviceServices.Bonded)
                {
                    if (deviceEntry.ModelNumber != null) {
                        deviceServices.ModelNumber = deviceEntry.ModelNumber;
                    }
                    if (deviceEntry.DimVersion != null) {
                        deviceServices.DimVersion = deviceEntry.DimVersion;
                    }
                }
                Log.Debug(LogEnum.BLE_Comm, null, nameof(DeviceFound), args: new object[] { deviceEntry.SerialNumber, advertisedDeviceData, lastDiscovered });
                TaskUtil.FireAndForget(() => eventServices.Publish<DeviceDiscoveredEvent, DevicedDiscoveredArgs>(new DevicedDiscoveredArgs(advertisedDeviceData, lastDiscovered)));
            }
            else if (args.DeviceEntry == null && args.Status != CommProxyStatus.SpecifiedDeviceFound)
            {
                if (args.Status == CommProxyStatus.ExpiredCredentials) {
                    Log.Error(LogEnum.BLE_Comm, null, nameof(DeviceFound));
                }
                // Disconnect runs on a separate task with a reason mapped from the status, e.g.
                // ExpiredCredentials becomes ExpiredBondCredentials.
                TaskUtil.FireAndForget(() => Disconnect(GetDisconnectReasonForStatus(args.Status)));
                Log.Verify(LogEnum.BLE_Comm, null, nameof(DeviceFound));
            }
        }

        public void StateChanged(DeviceManager deviceManager, DeviceManagerStateChangeMsgArgs args)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(StateChanged), args: new object[] { args, args.Status });
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);

            if (args.PreviousState == DeviceManagerState.DeviceSearch && args.CurrentState == DeviceManagerState.Idle)
            {
                // Monitor.Pulse wakes a thread already waiting on the lock in StopFindDevices;
                // with no waiter it has no effect.
                TaskUtil.FireAndForget(() =>
                {
                    lock (stopFindDevicesLock)
                    {
                        System.Threading.Monitor.Pulse(stopFindDevicesLock);
                    }
                });
            }
        }

        private bool IsDesiredDevice(DeviceEntry discoveredDeviceEntry)
        {
            // Case-insensitive match on serial number or UUID, e.g. stored "ab12" matches "AB12";
            // a null stored value never matches and a null entry is rejected.
            return discoveredDeviceEntry != null &&
                   (deviceServices.SerialNumber != null && deviceServices.SerialNumber.Equals(discoveredDeviceEntry.SerialNumber, StringComparison.OrdinalIgnoreCase) ||
                    deviceServices.BleIdentifier != null && deviceServices.BleIdentifier.Equals(discoveredDeviceEntry.UUID, StringComparison.OrdinalIgnoreCase));
        }
    }
}
