/*
 * Drives an Android Bluetooth LE link for DeviceManagerInternal. StartSession prepares the
 * adapter, timers, peripheral table and broadcast receiver, and must run first because the other
 * calls use them; FindDevices scans for AppServiceUUID advertisers that OnDeviceFound parses and
 * reports. Connect opens a GATT link, WriteData sends MTU-sized chunks on the secure or non-secure
 * characteristic, and the On* callbacks pass link events to the current device entry. One-shot
 * timers restart a stalled connect, restart the scan and delay supervision-timeout reports.
 * Disconnect and EndSession wait on disconnectLock until OnDisconnected pulses it.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.App;
using Android.Bluetooth;
using System.Timers;
using Android.Bluetooth.LE;
using Java.Util;
using System.Threading;
using Android.Runtime;
using Android.OS;
using Android.App.Usage;
using Android.Locations;
using Android.Provider;

namespace DordaTec
{
    /// <summary>
    /// One shared instance is reached through Instance. Most link state lives in instance fields,
    /// but the UUIDs, the write handles, the telemetry and stop-find flags, the retry settings and
    /// two of the timers are static, so they keep their values across sessions.
    /// </summary>
    class AndroidDeviceManager
    {
        DeviceManagerInternal deviceManager = DeviceManagerInternal.Instance;
        public Java.Util.UUID characteristicUpdateNotificationDescriptor = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Service UUID used as the scan filter in FindDevices and in each periodic scan restart,
        /// so only advertisers of this service reach OnDeviceFound.
        /// </summary>
        internal static Java.Util.UUID AppServiceUUID = Java.Util.UUID.FromString("0000FE73-0000-1000-8000-00805f9b34fb");
        internal static Java.Util.UUID nonSecureUUID = Java.Util.UUID.FromString("0000FE01-0000-1000-8000-00805f9b34fb");
        internal static Java.Util.UUID secureUUID = Java.Util.UUID.FromString("0000FE02-0000-1000-8000-00805f9b34fb");
        internal static BluetoothGattService appService = null;
        /// <summary>
        /// WriteData needs the handle for the chosen channel to be non-null, otherwise it returns
        /// InvalidState. resetHandles clears both handles before each new GATT connection, so a new
        /// link does not write through a previous link's characteristics.
        /// </summary>
        internal static BluetoothGattCharacteristic nonSecureWrite = null;
        internal static BluetoothGattCharacteristic secureWrite = null;
        /// <summary>
        /// While true, OnDeviceFound drops every advertisement before parsing it.
        /// </summary>
        internal static bool stopFindDeviceInitated = false;
        /// <summary>
        /// While set, Connect and the retry handler skip ConnectGatt and OnDeviceFound ignores
        /// advertisements. breakTelemetry sets it, and mendTelemetry and EndSession clear it.
        /// </summary>
        internal static bool breakTelemetryEnabled = false;

        // Link terminated by the remote device
        private const int GattConnTerminatePeerUser = 19;

        /// <summary>
        /// Clears both write handles and curGatt. Connect and the retry handler call it just before
        /// ConnectGatt assigns a new curGatt. Disconnect and EndSession call it after closing the
        /// link, so later calls find no GATT object to disconnect or read RSSI from.
        /// </summary>
        private void resetHandles()
        {
            nonSecureWrite = null;
            secureWrite = null;
            curGatt = null;
        }

        // Create Singleton instance.
        static AndroidDeviceManager instance = null;
        /// <summary>
        /// Guards the lazy creation in Instance, so two threads reading it at the same moment still
        /// get the same object.
        /// </summary>
        static readonly object padlock = new object();

        public AndroidDeviceManager()
        {
        }

        // Singleton instance
        public static AndroidDeviceManager Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new AndroidDeviceManager();
                    }
                    return instance;
                }
            }
        }


        /// <summary>
        /// Connect retry period in milliseconds, read from ConnectRetryTimeout in StartSession.
        /// Zero, its initial value, sets isConnectRetryDisabled, and then Connect starts no retry
        /// timer.
        /// </summary>
        private static int performanceRetryTimeout = 0;
        /// <summary>
        /// Delay in milliseconds, 100 unless SupervisionTimeoutDelay overrides it, between a
        /// supervision-timeout disconnect and reporting it to the device entry. A driver connection
        /// or a Disconnect inside this window stops the timer, and then no report is made.
        /// </summary>
        private static int supervisonTimeoutDelay = 100;
        private static int interPerformanceRetryTimeoutDelay = 0;
        /// <summary>
        /// Scan restart period in milliseconds from FindDevicesRetryTimeout. When it is zero,
        /// FindDevices starts no restart timer and one scan keeps running.
        /// </summary>
        private static int performanceFindDevicesTimeout = 0;

        private BluetoothAdapter bluetoothAdapter;
        private AndroidBleScanCallback bleScanCallback;
        private AndroidBleGattCallback gattCallback;
        private AndroidBleBroadcastReceiver broadcastReceiver;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so every handler here runs
        /// at the same time as GATT callbacks and API calls. Each timer is used one-shot, with
        /// AutoReset false, and is restarted explicitly.
        /// </summary>
        private static System.Timers.Timer performanceRetryTimer;
        private System.Timers.Timer supervisionTimeoutRetryTimer;
        private static System.Timers.Timer findDevicesPerformanceRetryTimer;
        /// <summary>
        /// OnDisconnected calls PulseAll on this object after closing the GATT. Disconnect and
        /// EndSession wait on it for at most 2000 ms after asking for a disconnect. A pulse sent
        /// before the wait begins wakes no one, and then the wait lasts the full 2000 ms.
        /// </summary>
        private static readonly object disconnectLock = new object();
        /// <summary>
        /// True when the session's ConnectRetryTimeout is zero. Every place that stops
        /// performanceRetryTimer checks it first.
        /// </summary>
        public bool isConnectRetryDisabled = false;
        /// <summary>
        /// Checked by OnSupervisionTimeoutRetryTimeout, because Stop does not withdraw an Elapsed
        /// event already queued on the thread pool. Clearing this flag whenever the timer is
        /// stopped means a late tick reports nothing.
        /// </summary>
        private bool supervisionTimerRunning = false;


        /// <summary>
        /// Peripherals seen in this session, keyed by device.Address. StartSession rebuilds the
        /// table empty, so the first advertisement after a new session is handled as a first
        /// sighting again.
        /// </summary>
        private Dictionary<string, AndroidBluetoothPeripheral> UUIDtoPeripheralTbl;
        /// <summary>
        /// Set by Connect from the device's address. The retry handler reconnects to it, WriteData
        /// reads its Name to choose the write path, and InitiatePairing bonds with it.
        /// </summary>
        private BluetoothDevice curPeripheral;
        private BluetoothGatt curGatt;
        /// <summary>
        /// Set by Disconnect and cleared by Connect. While set, OnDisconnected reports UserAbort
        /// unless the recorded disconnect reason is InsufficientEncryption or SupervisionTimeout.
        /// </summary>
        private bool userAbort;
        private bool driverConnected; //Not using SL version but did validation to see if pairing complete then driver connected
        /// <summary>
        /// Set only when CreateBond is accepted, and cleared by a successful OnBonded or by
        /// Disconnect. OnBonded ignores bond events while it is false.
        /// </summary>
        private bool pairingInitiated;
        /// <summary>
        /// Milliseconds the connect retry handler sleeps after closing a stalled attempt and before
        /// it rearms the timer.
        /// </summary>
        private int interPerformanceTimeout;

        /// <summary>
        /// Returns true only when location is switched off on an Android version below S. From S
        /// on, the check is skipped and the result stays false. On P to R the method asks
        /// LocationManager. Below P it reads the secure LocationMode setting and compares it with
        /// Off.
        /// </summary>
        private bool IsLocationServiceDisabled()
        {
            bool result = false;
            try
            {
                if (Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.S)
                {
                    // Example: on Android 10 with location switched off, IsLocationEnabled is
                    // false, so result becomes true.
                    if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
                        result = (((LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService)).IsLocationEnabled) ? false : true;
                    else if (Settings.Secure.GetInt(AppContextProvider.GetAppContext().ContentResolver, Settings.Secure.LocationMode) == (int)LocationMode.Off)
                        result = true;
                }
            }
            catch (Settings.SettingNotFoundException e)
            {
                // Only a missing setting is caught here. It is logged and the method reports
                // location as enabled.
                BLECommProxyTrace.TraceError("AndroidDeviceManager.isLocationServicesDisabled >> Error checking if location services are enabled: " + e.Message);
            };
            return result;
        }

        // Create timer for handling connect retry
        private void OnConnectPerformanceRetryTimeout(Object source, ElapsedEventArgs e)
        {
            // Runs when a connect attempt has not reached OnDriverConnected within
            // performanceRetryTimeout. It closes the stalled GATT, rearms the timer if a connect
            // is still in progress, and opens a fresh GATT connection to the same peripheral.
            BLECommProxyTrace.TraceInfo("onPerformanceConnectTimeout expired");

            // OnDriverConnected may have run after the timer fired, and then the working link must
            // not be torn down.
            if (driverConnected)
            {
                BLECommProxyTrace.TraceDebug("driverconnected returning");
                return;
            }

            if (curPeripheral != null)
            {
                // Disconnect and Close release the pending attempt before a new ConnectGatt is
                // issued, so two GATT clients for one peripheral are not open at once.
                if ((curGatt != null) && !driverConnected)
                {
                    curGatt.Disconnect();
                    curGatt.Close();
                }

                if (performanceRetryTimer.Enabled)
                {
                    performanceRetryTimer.Stop();
                    performanceRetryTimer.Enabled = false;
                }

                // The timer is rearmed only while the state is Connecting or Reconnecting. The
                // reconnect further down depends only on curPeripheral and driverConnected, not on
                // this state.
                if (DeviceManagerInternal.State == DeviceManagerState.Reconnecting
                    || DeviceManagerInternal.State == DeviceManagerState.Connecting)
                {
                    // The sleep blocks this thread-pool thread. driverConnected is tested again
                    // afterwards because OnDriverConnected can run during the sleep.
                    Thread.Sleep(interPerformanceTimeout);
                    if (!driverConnected && (!performanceRetryTimer.Enabled))
                    {
                        performanceRetryTimer.Interval = performanceRetryTimeout;
                        performanceRetryTimer.Enabled = true;
                        performanceRetryTimer.AutoReset = false;
                        performanceRetryTimer.Start();
                    }
                }

                // Each attempt starts clean: the connection state machine and frame parser are
                // reset, a new callback object is created, and the old handles are cleared before
                // ConnectGatt. The autoConnect argument false asks for a direct connection.
                if (curPeripheral != null && !driverConnected)
                {
                    BleConnectionStateMachine.Instance.reset(null);
                    BleFrameParser.reset();
                    gattCallback = new AndroidBleGattCallback();
                    resetHandles();
                    if (!breakTelemetryEnabled)
                        curGatt = curPeripheral.ConnectGatt(AppContextProvider.GetAppContext(), false, gattCallback);
                }
            }

        }

        /// <summary>
        /// Marks the link ready for traffic; WriteData refuses to send until this runs. Stopping
        /// the retry timer keeps the retry handler from closing the working link, and stopping the
        /// supervision timer cancels any delayed timeout report.
        /// </summary>
        internal void OnDriverConnected()
        {
            driverConnected = true;
            //Disable timer as we are connected
            if (!isConnectRetryDisabled && performanceRetryTimer.Enabled)
            {
                performanceRetryTimer.Enabled = false;
                performanceRetryTimer.Stop();
            }
            supervisionTimeoutRetryTimer.Stop();
            supervisionTimerRunning = false;
        }

        /// <summary>
        /// Prepares a session: takes the adapter, creates the scan callback, the three timers and
        /// an empty peripheral table, and reads the retry and delay settings. It then registers the
        /// broadcast receiver, logs build details and checks permissions and location. It raises
        /// InService when Bluetooth is on, or runs onBluetoothOff when it is off. An exception is
        /// logged and leaves the status Unknown.
        /// </summary>
        public CommProxyStatus StartSession()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).startSession", result);

            BluetoothManager bluetoothManager = (BluetoothManager)Android.App.Application.Context.GetSystemService(Context.BluetoothService);
            bluetoothAdapter = bluetoothManager.Adapter;
            bleScanCallback = new AndroidBleScanCallback();

            performanceRetryTimer = new System.Timers.Timer();
            supervisionTimeoutRetryTimer = new System.Timers.Timer();
            supervisionTimeoutRetryTimer.Enabled = false;
            supervisionTimerRunning = false;
            findDevicesPerformanceRetryTimer = new System.Timers.Timer();
            // Each session creates a new scan-restart timer, so this single subscription is the
            // only handler on it.
            findDevicesPerformanceRetryTimer.Elapsed += onFindDevicesPerformanceTimeout;
            findDevicesPerformanceRetryTimer.Enabled = false;
            findDevicesPerformanceRetryTimer.AutoReset = false;

            UUIDtoPeripheralTbl = new Dictionary<string, AndroidBluetoothPeripheral>();

            try
            {
                //Validate if the setup values exist in the session table {
                if (DeviceManagerInternal.getSessionAttribute(SessionAttribute.FindDevicesRetryTimeout) != null)
                {
                    performanceFindDevicesTimeout = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.FindDevicesRetryTimeout);
                    BLECommProxyTrace.TraceInfo("AndroidDM.findDevicesRetryTimeout[" + performanceFindDevicesTimeout.ToString() + "]");
                }
                if (DeviceManagerInternal.getSessionAttribute(SessionAttribute.ConnectRetryTimeout) != null)
                {
                    performanceRetryTimeout = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.ConnectRetryTimeout);
                    BLECommProxyTrace.TraceInfo("AndroidDM.connectRetryTimeout[" + performanceRetryTimeout.ToString() + "]");
                }
                if (DeviceManagerInternal.getSessionAttribute(SessionAttribute.InterConnectRetryTimeout) != null)
                {
                    interPerformanceRetryTimeoutDelay = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.InterConnectRetryTimeout);
                    BLECommProxyTrace.TraceInfo("AndroidDM.InterConnectRetryTimeout[" + interPerformanceRetryTimeoutDelay.ToString() + "]");
                }
                // Example: a ConnectRetryTimeout of 5000 enables retry with a 5-second timer. A
                // value of 0, or no attribute in the first session, disables it.
                if (performanceRetryTimeout == 0)
                {
                    isConnectRetryDisabled = true;
                    BLECommProxyTrace.TraceInfo("AndroidDM.ConnectRetry is Disabled");
                }
                else
                {
                    isConnectRetryDisabled = false;
                    BLECommProxyTrace.TraceInfo("AndroidDM.ConnectRetry is Enabled");
                }
                if (DeviceManagerInternal.getSessionAttribute(SessionAttribute.SupervisionTimeoutDelay) != null)
                {
                    supervisonTimeoutDelay = (int)DeviceManagerInternal.getSessionAttribute(SessionAttribute.SupervisionTimeoutDelay);
                    BLECommProxyTrace.TraceInfo("AndroidDM.SupervisionTimeoutDelay[" + supervisonTimeoutDelay.ToString() + "]"); ;
                }                                                                                                                                                             //} Setup Session


                //Set up BroadcastReceiver for listening to bondState Changes
                if (broadcastReceiver == null)
                {
                    // One receiver serves bond-state changes, adapter on/off changes and pairing
                    // requests. EndSession unregisters it only when a link was in a connecting or
                    // connected state, so after a session without a link the next StartSession
                    // finds it still registered and reuses it.
                    broadcastReceiver = new AndroidBleBroadcastReceiver();
                    IntentFilter filter = new IntentFilter(BluetoothDevice.ActionBondStateChanged);
                    AppContextProvider.GetAppContext().RegisterReceiver(broadcastReceiver, filter);
                    IntentFilter filter1 = new IntentFilter(BluetoothAdapter.ActionStateChanged);
                    AppContextProvider.GetAppContext().RegisterReceiver(broadcastReceiver, filter1);
                    IntentFilter filter2 = new IntentFilter(BluetoothDevice.ActionPairingRequest);
                    AppContextProvider.GetAppContext().RegisterReceiver(broadcastReceiver, filter2);
                }
                else
                    BLECommProxyTrace.TraceInfo("Start Session  already has a registered broadcast receiver");

                //Log Trace of Android Build
                AndroidBuildInfo();

                //Check for Location services before starting session - not needed for Android sdk>=31
                result.status = checkLocationServices();
                // On a permission or location failure the method returns before InService is
                // raised and before gattCallback is created.
                if (result.status != CommProxyStatus.Success)
                    return result.status;

                // Success here depends only on the adapter being enabled. With Bluetooth off, the
                // status is BlePowerOff and the manager goes out of service through
                // onBluetoothOff.
                if (bluetoothAdapter.IsEnabled)
                {
                    result.status = CommProxyStatus.Success;
                    DeviceManagerInternal.processStateEvent(DeviceManagerStateEvent.InService);
                }
                else
                {
                    result.status = CommProxyStatus.BlePowerOff;
                    onBluetoothOff();
                }

                // The GATT callback is created last. Connect passes it to ConnectGatt, and
                // WriteData calls WaitForWriteResponse on it.
                gattCallback = new AndroidBleGattCallback();

            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }


        /// <summary>
        /// Returns the first blocking condition for BLE scanning on this Android version, or
        /// Success. The permissions checked depend on the SDK level, and location services are
        /// checked only after every permission passes. Example: on Android 10 with fine location
        /// granted but background location refused, the result is LocationPermissionRequired.
        /// </summary>
        public CommProxyStatus checkLocationServices()
        {
            CommProxyStatus status = CommProxyStatus.Success;

            BLECommProxyTrace.TraceDebug($"Android Version: {Build.VERSION.SdkInt}");

            if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.S)
            {
                // From S on, only the two Bluetooth permissions are checked. The connect check
                // comes second, so when both are missing the result is
                // BluetoothConnectPermissionRequired.
                if (AppContextProvider.GetAppContext().CheckSelfPermission("android.permission.BLUETOOTH_SCAN") != Android.Content.PM.Permission.Granted)
                {
                    BLECommProxyTrace.TraceInfo("BluetoothScanPermissionRequired Permission NOT granted");
                    status = CommProxyStatus.BluetoothScanPermissionRequired;
                }
                if (AppContextProvider.GetAppContext().CheckSelfPermission("android.permission.BLUETOOTH_CONNECT") != Android.Content.PM.Permission.Granted)
                {
                    BLECommProxyTrace.TraceInfo("BluetoothConnectPermissionRequired Permission NOT granted");
                    status = CommProxyStatus.BluetoothConnectPermissionRequired;
                }
                BLECommProxyTrace.TraceDebug("BluetoothScan BluetoothConnect Permission GRANTED");
            }
            else if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
            {
                // On Q to R, both fine and background location are required, and either one
                // missing gives LocationPermissionRequired.
                if (AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
                {
                    BLECommProxyTrace.TraceInfo("FineLocationAccess Permission NOT granted");
                    status = CommProxyStatus.LocationPermissionRequired;
                }

                if (AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessBackgroundLocation) != Android.Content.PM.Permission.Granted)
                {
                    BLECommProxyTrace.TraceInfo("BackgroundLocationAccess Permission NOT granted");
                    status = CommProxyStatus.LocationPermissionRequired;
                }
                BLECommProxyTrace.TraceDebug("FineLocationAccess BackgroundLocationAccess Permission GRANTED");
            }
            else if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                // On P, either fine or coarse location is enough. The status fails only when both
                // are missing, and each missing one is logged.
                if (AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted
                      && AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessCoarseLocation) != Android.Content.PM.Permission.Granted)
                {
                    if (AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation) != Android.Content.PM.Permission.Granted)
                    {
                        BLECommProxyTrace.TraceInfo("AccessFineLocation Permission NOT granted");
                    }
                    if (AppContextProvider.GetAppContext().CheckSelfPermission(Android.Manifest.Permission.AccessCoarseLocation) != Android.Content.PM.Permission.Granted)
                    {
                        BLECommProxyTrace.TraceInfo("AccessCoarseLocation Permission NOT granted");
                    }
                    BLECommProxyTrace.TraceInfo("LocationAccess Permission NOT granted");
                    status = CommProxyStatus.LocationPermissionRequired;
                }
                else
                {
                    BLECommProxyTrace.TraceDebug("LocationAccess Permission GRANTED");
                }
            }
            else
                status = CommProxyStatus.NotSupported;

            //Check if Location services is enabled on the device
            if (status == CommProxyStatus.Success)
            {
                // On S and later IsLocationServiceDisabled returns false, so this step never fails
                // there.
                if (IsLocationServiceDisabled())
                {
                    status = CommProxyStatus.LocationServicesDisabled;
                }
                else
                    BLECommProxyTrace.TraceDebug("Location services enabled");
            }

            if (status != CommProxyStatus.Success)
                BLECommProxyTrace.TraceInfo($"checkLocationService status[{status}] ver[{Build.VERSION.SdkInt}]");

            return status;
        }

        /// <summary>
        /// Starts a BLE scan when the adapter is on and checkLocationServices passes; otherwise it
        /// returns that status without scanning. Results go to bleScanCallback, and when a restart
        /// period is set the scan is restarted periodically by onFindDevicesPerformanceTimeout.
        /// </summary>
        public CommProxyStatus FindDevices()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Success);

            using TraceInfo info = new TraceInfo("(AndroidDM).findDevices", result);

            try
            {
                if (bluetoothAdapter.IsEnabled)
                {
                    result.status = checkLocationServices();   //Check if Location services are enabled - not required for Android sdk>=31
                }
                else
                    result.status = CommProxyStatus.BlePowerOff;

                if (result.status == CommProxyStatus.Success)
                {
                    // Only advertisements that carry AppServiceUUID pass the filter. OnDeviceFound
                    // then validates the service data again itself.
                    ScanFilter scanFilter = new ScanFilter.Builder()
                                                .SetServiceUuid(new Android.OS.ParcelUuid(AppServiceUUID))
                                                .Build();
                    List<ScanFilter> scanFilters = new List<ScanFilter>();
                    scanFilters.Add(scanFilter);

                    // LowLatency with a report delay of 0 delivers each scan result at once
                    // instead of in batches.
                    ScanSettings scanSettings = new ScanSettings.Builder()
                                                           .SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency)
                                                           .SetReportDelay(0)
                                                           .Build();

                    bluetoothAdapter.BluetoothLeScanner.StartScan(scanFilters, scanSettings, bleScanCallback);

                    // The restart timer is one-shot. onFindDevicesPerformanceTimeout starts it
                    // again after each restart, which keeps the cycle going.
                    if (performanceFindDevicesTimeout != 0)
                    {
                        findDevicesPerformanceRetryTimer.Interval = performanceFindDevicesTimeout;
                        findDevicesPerformanceRetryTimer.Start();
                    }


                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }

        /// <summary>
        /// Ends a session in a fixed order. It stops the scan if a search is running, and closes
        /// the link, unregisters the receiver and resets both state machines if a link is up or
        /// pending. It then stops the timers and drops both callbacks, which the next StartSession
        /// recreates. Errors are logged and the status stays Success.
        /// </summary>
        public CommProxyStatus EndSession()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Success);

            using TraceInfo info = new TraceInfo("(AndroidDM).endSession", result);

            try
            {
                // Clearing the telemetry break here means the next session can connect and scan
                // without a call to mendTelemetry.
                breakTelemetryEnabled = false;
                // The restart timer is stopped before the scan, so it cannot start the scan again
                // after StopScan.
                if (DeviceManagerInternal.State == DeviceManagerState.DeviceSearch)
                {
                    //Stop Performance Retry Timer
                    findDevicesPerformanceRetryTimer.Stop();
                    //Stop  Scan if device manger state is finding
                    bluetoothAdapter.BluetoothLeScanner.StopScan(bleScanCallback);
                }
                if (DeviceManagerInternal.State == DeviceManagerState.NonSecureConnected
                    ||DeviceManagerInternal.State == DeviceManagerState.SecureConnected
                    ||DeviceManagerInternal.State == DeviceManagerState.Connecting
                    ||DeviceManagerInternal.State == DeviceManagerState.Reconnecting)
                {
                    // Disconnect only requests the teardown. The wait gives OnDisconnected up to
                    // 2000 ms to run and pulse disconnectLock, and curGatt is checked again before
                    // Close because it may have been changed during the wait.
                    if (curGatt != null)
                    {
                        curGatt.Disconnect();
                        lock (disconnectLock)
                        {
                            Monitor.Wait(disconnectLock, 2000);
                        }
                        if (curGatt != null)
                            curGatt.Close();
                    }
                    BLECommProxyTrace.TraceInfo("AndroidDM.endSession removing broadcast receiver");
                    AppContextProvider.GetAppContext().UnregisterReceiver(broadcastReceiver);
                    broadcastReceiver = null;
                    // Both state machines are reset with the current device, so a new connect
                    // starts from their initial state.
                    NGQConnectionStateMachine.Instance.reset(DeviceManagerInternal.currentDevice);
                    BleConnectionStateMachine.Instance.reset(DeviceManagerInternal.currentDevice);
                    resetHandles();
                }
                //Stop Performance Retry Timer
                if (!isConnectRetryDisabled && performanceRetryTimer.Enabled)
                {
                    // Stop is skipped when retry is disabled, because the timer was never started
                    // then.
                    performanceRetryTimer.Stop();
                }

                // The null check covers an EndSession call before any StartSession created this
                // timer.
                if (supervisionTimeoutRetryTimer != null)
                {
                    supervisionTimeoutRetryTimer.Stop();
                    supervisionTimerRunning = false;
                }

                // With the callbacks dropped, any scan or GATT call made before the next
                // StartSession would receive a null callback.
                bleScanCallback = null;
                gattCallback = null;
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }

        public CommProxyStatus StopFindDevices()
        {
            // Stops scanning. The restart timer is stopped first, and outside the try block, so it
            // is stopped even when the adapter is off or StopScan throws. StopScan is called only
            // when the adapter is on; otherwise the result is BlePowerOff.
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).stopFindDevices", result);

            //Stop Performance Retry Timer
            findDevicesPerformanceRetryTimer.Stop();

            try
            {
                if (bluetoothAdapter.IsEnabled)
                {
                    result.status = CommProxyStatus.Success;
                }
                else
                    result.status = CommProxyStatus.BlePowerOff;

                if (result.status == CommProxyStatus.Success)
                {
                    bluetoothAdapter.BluetoothLeScanner.StopScan(bleScanCallback);
                    result.status = CommProxyStatus.Success;
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }

        public CommProxyStatus Connect(DeviceEntryInternal device)
        {
            // Starts a connection to the device whose address is in device.UUID. It resets parser
            // and state machines, arms the retry timer when retry is enabled, and calls
            // ConnectGatt unless a telemetry break is active. Success only means the request was
            // issued or deferred, because ConnectGatt completes asynchronously. A null peripheral
            // leaves the status Unknown.
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).connect", result);

            // Cleared so that a Disconnect from an earlier link is not reported again as UserAbort
            // by the next OnDisconnected.
            userAbort = false;

            try
            {
                if (bluetoothAdapter.IsEnabled)
                    result.status = CommProxyStatus.Success;
                else
                    result.status = CommProxyStatus.BlePowerOff;

                if (result.status == CommProxyStatus.Success)
                {
                    curPeripheral = bluetoothAdapter.GetRemoteDevice(device.UUID);
                    if (curPeripheral != null)
                    {
                        // Resetting before ConnectGatt means no frame or state left over from an
                        // earlier link reaches the new one.
                        BleConnectionStateMachine.Instance.reset(DeviceManagerInternal.currentDevice);
                        NGQConnectionStateMachine.Instance.reset(DeviceManagerInternal.currentDevice);
                        BleFrameParser.reset();
                        if (!isConnectRetryDisabled)
                        {
                            BLECommProxyTrace.TraceInfo("onPerformanceConnectTimeout[" + performanceRetryTimeout.ToString() + "]");
                            //Create Performance retry timer task before connecting 
                            if (performanceRetryTimer.Enabled)
                            {
                                performanceRetryTimer.Stop();
                            }
                            if (!performanceRetryTimer.Enabled)
                            {
                                // Removing the handler before adding it keeps exactly one
                                // subscription, even though Connect runs many times on the same
                                // session timer.
                                performanceRetryTimer.Elapsed -= new ElapsedEventHandler(OnConnectPerformanceRetryTimeout);
                                performanceRetryTimer.Elapsed += new ElapsedEventHandler(OnConnectPerformanceRetryTimeout);
                                performanceRetryTimer.Interval = performanceRetryTimeout;
                                performanceRetryTimer.AutoReset = false;
                                performanceRetryTimer.Start();
                            }
                        }
                        resetHandles();
                        // During a telemetry break no GATT connection is opened, but the retry
                        // timer is still armed and its handler also skips ConnectGatt while the
                        // break lasts.
                        if (!breakTelemetryEnabled)
                            curGatt = curPeripheral.ConnectGatt(AppContextProvider.GetAppContext(), false, gattCallback);
                        else
                            BLECommProxyTrace.TraceInfo("Connect requested while TelemetryBreak is ongoing");
                        result.status = CommProxyStatus.Success;
                    }
                }

            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }


        public CommProxyStatus LocalBondExists(DeviceEntryInternal device)
        {
            // Updates device.m_bondExists from the system's current bond state for the device's
            // address. A fresh BluetoothDevice is fetched so a bond made or removed since the last
            // lookup is seen. A null device gives SystemBusy.
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).localBondExists", result);
            try
            {
                //Always get latest Bluetooth Device
                BluetoothDevice peripheral = bluetoothAdapter.GetRemoteDevice(device.UUID);
                if (peripheral != null)
                {
                    if (peripheral.BondState == Bond.Bonded)
                    {
                        device.m_bondExists = true;
                    }
                    else
                    {
                        device.m_bondExists = false;
                    }
                    result.status = CommProxyStatus.Success;
                }
                else
                    result.status = CommProxyStatus.SystemBusy;
                BLECommProxyTrace.TraceInfo("LocalBondExists status: " + device.m_bondExists.ToString());
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }


        /// <summary>
        /// A disconnect that the user started. The flags are cleared first so that late callbacks
        /// do not treat the link as still connected, and the device is always told UserAbort;
        /// userAbort is set so that OnDisconnected reports it too, if it comes first.
        /// </summary>
        public CommProxyStatus Disconnect()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).disconnect", result);

            try
            {
                // The flags are cleared before any waiting, so a retry tick or supervision tick
                // that arrives meanwhile does not reconnect or report.
                driverConnected = false;
                pairingInitiated = false;
                userAbort = true;
                //Disable timer as we are connected
                if (!isConnectRetryDisabled && performanceRetryTimer.Enabled)
                {
                    performanceRetryTimer.Stop();
                }
                supervisionTimeoutRetryTimer.Stop();
                supervisionTimerRunning = false;
                //Next link
                if (curGatt != null)
                {
                    // Disconnect only requests the teardown. The wait lets OnDisconnected close
                    // the GATT and pulse the lock, for at most 2000 ms, before Close is called
                    // here as well.
                    curGatt.Disconnect();
                    lock (disconnectLock)
                    {
                        Monitor.Wait(disconnectLock, 2000);
                    }
                    if (curGatt != null)
                        curGatt.Close();
                }

                if (DeviceManagerInternal.currentDevice != null)
                {
                    DeviceManagerInternal.currentDevice.disconnected(CommProxyStatus.UserAbort);
                }

                result.status = CommProxyStatus.Success;

                // resetHandles runs last, after the device entry has been told, so curGatt stays
                // set while the disconnect is still being handled.
                resetHandles();

            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }


        public CommProxyStatus WriteData(byte channel, byte[] data)
        {
            // Sends data as a series of chunks that each fit the negotiated MTU. Each write must
            // be accepted and its write response awaited before the next chunk goes out. A refused
            // write stops the loop with InvalidState, and chunks already sent are not taken back.
            // Empty data skips the loop and returns Unknown.
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).writeData", result);

            // Both a driver-level connection and a current device entry are required. Without them
            // nothing is written and InvalidState is returned.
            if (!driverConnected || DeviceManagerInternal.currentDevice == null)
            {
                result.status = CommProxyStatus.InvalidState;
                return result.status;
            }

            try
            {
                // Example: if effective_mtu minus MTU_HEADER is 20, then 45 bytes go out as chunks
                // of 20, 20 and 5, with offset moving 0, 20, 40.
                int chunk_size = DeviceManagerInternal.currentDevice.effective_mtu - Constants.MTU_HEADER;
                int bytes_to_send = data.Length;
                int offset = 0;

                int bytes_sent;
                byte[] chunk;
                bool returnVal = false;

                while (bytes_to_send > 0)
                {
                    if (bytes_to_send > chunk_size)
                        bytes_sent = chunk_size;
                    else
                        bytes_sent = bytes_to_send;

                    chunk = new byte[bytes_sent];
                    Array.Copy(data, offset, chunk, 0, bytes_sent);
                    BLECommProxyTrace.TraceInfo("TX => length " + chunk.Length.ToString() + "[" + Utilities.ByteArrayToHexString(chunk) + " ] ");

                    // Holding gattcallbacklock for the whole chunk, write plus wait, keeps other
                    // GATT work guarded by this lock from running between them. A return inside
                    // the block still releases the lock.
                    lock (AndroidBleGattCallback.gattcallbacklock)
                    {
                        // The peripheral's advertised name selects the write path. For "ICM" and
                        // "DM" the channel argument picks the characteristic: 0 is non-secure and
                        // 1 is secure. Any other channel, or a missing handle, gives InvalidState.
                        if (curPeripheral.Name.Equals("ICM") || curPeripheral.Name.Equals("DM"))
                        {
                            if ((channel == 0) && nonSecureWrite != null)
                            {
                                nonSecureWrite.SetValue(chunk);
                                nonSecureWrite.WriteType = GattWriteType.NoResponse;
                                returnVal = curGatt.WriteCharacteristic(nonSecureWrite);
                            }
                            else if ((channel == 1) && secureWrite != null)
                            {
                                secureWrite.SetValue(chunk);
                                secureWrite.WriteType = GattWriteType.NoResponse;
                                returnVal = curGatt.WriteCharacteristic(secureWrite);
                            }
                            else
                            {
                                result.status = CommProxyStatus.InvalidState;
                                return result.status;
                            }

                        }
                        else if (curPeripheral.Name.Equals("CM"))
                        {
                            // For "CM" the channel argument is not used. The secure characteristic
                            // is used when its handle exists, and otherwise the non-secure one.
                            if (secureWrite != null)
                            {
                                secureWrite.SetValue(chunk);
                                secureWrite.WriteType = GattWriteType.NoResponse;
                                int retry = 0;
                                returnVal = false;
                                // The loop makes at most four attempts, for retry values 0 to 3. A
                                // warning is logged from the second attempt on, so a write
                                // accepted on the third try logs "Retry2" and "Retry3".
                                while (!returnVal && retry <= 3)
                                {
                                    returnVal = curGatt.WriteCharacteristic(secureWrite);
                                    retry++;
                                    if (retry > 1)
                                    {
                                        BLECommProxyTrace.TraceWarning("WriteCharacteristic Retry" + retry.ToString());
                                    }

                                }
                            }
                            else if (nonSecureWrite != null)
                            {
                                nonSecureWrite.SetValue(chunk);
                                nonSecureWrite.WriteType = GattWriteType.NoResponse;
                                int retry = 0;
                                returnVal = false;
                                while (!returnVal && retry <= 3)
                                {
                                    returnVal = curGatt.WriteCharacteristic(nonSecureWrite);
                                    retry++;
                                    if (retry > 1)
                                    {
                                        BLECommProxyTrace.TraceWarning("WriteCharacteristic Retry" + retry.ToString());
                                    }

                                }
                            }
                            else
                            {
                                result.status = CommProxyStatus.InvalidState;
                                return result.status;
                            }

                        }
                        else
                            return CommProxyStatus.Unknown;

                        // WriteCharacteristic returning true only means the write was queued.
                        // WaitForWriteResponse is called before the next chunk is sent.
                        if (returnVal)
                        {
                            result.status = CommProxyStatus.Success;
                            gattCallback.WaitForWriteResponse();
                        }
                        else
                        {
                            BLECommProxyTrace.TraceWarning("WriteCharacteristic Failed due to ongoing GATT operation");
                            result.status = CommProxyStatus.InvalidState;
                            return result.status;
                        }
                    }
                    // offset and bytes_to_send move by the chunk just written, so the loop ends
                    // once every byte has been sent.
                    offset += bytes_sent;
                    bytes_to_send -= bytes_sent;
                }

            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + " " + e.StackTrace);
            }

            return result.status;
        }


        //--------------------------- Pairing ---------------------------
        public CommProxyStatus InitiatePairing()
        {
            // Asks the system to bond with the current peripheral. Only an accepted request sets
            // pairingInitiated, which OnBonded needs before it acts. Without a current peripheral
            // the status stays Unknown.
            TracedStatus result = new TracedStatus(CommProxyStatus.Unknown);

            using TraceInfo info = new TraceInfo("(AndroidDM).initiatePairing", result);

            try
            {
                if (curPeripheral != null)
                {
                    if (curPeripheral.CreateBond())
                    {
                        result.status = CommProxyStatus.Success;
                        pairingInitiated = true;
                    }
                    else
                    {
                        result.status = CommProxyStatus.FailedToBond;
                    }
                }
            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message + "\n" + e.StackTrace);
            }
            return result.status;
        }

        /// <summary>
        /// Requests an RSSI read on the open GATT link. ReadRemoteRssi is asynchronous, so Success
        /// only means the request was accepted, not that a value has arrived. Without a GATT link
        /// the result is Unknown.
        /// </summary>
        public CommProxyStatus ReadRssi(DeviceEntryInternal device)
        {
            CommProxyStatus result = CommProxyStatus.Unknown;
            try
            {
                if (curGatt != null)
                {
                    bool readRssiSuccess = curGatt.ReadRemoteRssi();
                    if (readRssiSuccess)
                    {
                        result = CommProxyStatus.Success;
                    }
                    else
                    {
                        BLECommProxyTrace.TraceWarning("GATT ReadRssi Failed!");
                        result = CommProxyStatus.Unknown;
                    }
                }

            }
            catch (Exception e)
            {
                BLECommProxyTrace.TraceError(e.Message);
            }
            return result;
        }

        /// <summary>
        /// Starts a telemetry break. The flag blocks new GATT connections and scan results, and a
        /// secure link is dropped with SupervisionTimeout as the reason. In other states only the
        /// flag changes.
        /// </summary>
        public CommProxyStatus breakTelemetry()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Success);

            using TraceInfo info = new TraceInfo("(AndroidDM).breakTelemetry", result);

            breakTelemetryEnabled = true;
            if (DeviceManagerInternal.State == DeviceManagerState.SecureConnected)
            {
                DeviceManagerInternal.disconnectDevice(CommProxyStatus.SupervisionTimeout);
            }
            return result.status;
        }
        /// <summary>
        /// Ends a telemetry break. When the manager is in a connecting or connected state, a new
        /// connection is requested through DeviceManagerInternal.
        /// </summary>
        public CommProxyStatus mendTelemetry()
        {
            TracedStatus result = new TracedStatus(CommProxyStatus.Success);

            using TraceInfo info = new TraceInfo("(AndroidDM).mendTelemetry", result);

            breakTelemetryEnabled = false;
            if (DeviceManagerInternal.State == DeviceManagerState.NonSecureConnected
                || DeviceManagerInternal.State == DeviceManagerState.SecureConnected
                || DeviceManagerInternal.State == DeviceManagerState.Connecting
                || DeviceManagerInternal.State == DeviceManagerState.Reconnecting)
            {
                DeviceManagerInternal.connectDevice();
            }
            return result.status;
        }



        //Notification from GATT Server
        internal void OnProxyRssiUpdate(int rssi)
        {
            // Forwards an RSSI value to the current device entry, which must be set when this is
            // called.
            DeviceManagerInternal.currentDevice.onProxyRSSIUpdate(rssi);
        }

        /// <summary>
        /// Handles a bond result only when this manager started pairing and the device entry marks
        /// bonding in progress. Success adds the OSBond flag to the existing flags and notifies
        /// DeviceManagerInternal. Failure replaces all flags with RemoveBond.
        /// </summary>
        internal void OnBonded(bool success)
        {
            if (DeviceManagerInternal.currentDevice != null)
            {
                BLECommProxyTrace.TraceDebug("AndroidDeviceManager OnBonded, (bool)success: " + success.ToString());
                if (pairingInitiated && DeviceManagerInternal.currentDevice.bondingInProgress)
                {
                    if (success)
                    {
                        pairingInitiated = false;
                        DeviceManagerInternal.currentDevice.bondStatus |= DeviceEntryInternal.bondStatusEnum.OSBond;
                        DeviceManagerInternal.onOSBonded();
                    }
                    else
                    {
                        DeviceManagerInternal.currentDevice.bondStatus = DeviceEntryInternal.bondStatusEnum.RemoveBond;
                    }
                }
            }
        }

        /// <summary>
        /// Each received buffer is passed whole to the frame parser, which Connect and the retry
        /// handler reset before every new link.
        /// </summary>
        internal void OnDataRead(byte[] data)
        {
            //GAIA Rx data
            BleFrameParser.processFrame(data);
        }
        internal void OnConnected()
        {
            // Logs the MTU that WriteData later uses to size its chunks, then tells the device
            // entry that the link is up.
            BLECommProxyTrace.TraceInfo("(AndroidDM).MTUSize= " + DeviceManagerInternal.currentDevice.effective_mtu.ToString());
            DeviceManagerInternal.currentDevice.connected();
        }
        internal void OnDisconnected(GattStatus errorCode)
        {
            // Handles the end of a link. It stops the retry and supervision timers, works out the
            // reason, closes the GATT and wakes any thread waiting in Disconnect or EndSession. A
            // supervision timeout is reported after supervisonTimeoutDelay instead of at once.
            // Every other reason goes straight to the current device entry.
            driverConnected = false;
            CommProxyStatus disConnectStatus = CommProxyStatus.Unknown;
            BLECommProxyTrace.TraceInfo("(AndroidDM).onDisconnected: DMstate=" + DeviceManagerInternal.State.ToString()
                + "Error Code =" + errorCode.ToString());

            //Disable timer
            if (!isConnectRetryDisabled && performanceRetryTimer.Enabled)
            {
                performanceRetryTimer.Enabled = false;
                performanceRetryTimer.Stop();
            }
            supervisionTimeoutRetryTimer.Stop();
            supervisionTimerRunning = false;

            // A peer-terminated link, or a device entry that reports it disconnected, uses the
            // recorded disconnect reason, or DeviceDisconnect if none was recorded. Any other case
            // counts as a supervision timeout.
            if ((int)errorCode == GattConnTerminatePeerUser ||
                DeviceManagerInternal.currentDevice != null && DeviceManagerInternal.currentDevice.didDeviceDisconnect)
            {
                disConnectStatus = DeviceManagerInternal.disconnectedReason == CommProxyStatus.Unknown ?
                    CommProxyStatus.DeviceDisconnect : DeviceManagerInternal.disconnectedReason;
            }
            else
            {
                disConnectStatus = CommProxyStatus.SupervisionTimeout;
            }
            // A user abort overrides the reason chosen above. The recorded reasons checked next
            // override even the user abort.
            if (userAbort)
            {
                disConnectStatus = CommProxyStatus.UserAbort;
            }

            // Example: after Disconnect, with disconnectedReason set to SupervisionTimeout, the
            // result is SupervisionTimeout rather than UserAbort, so the report goes through the
            // delay timer.
            if (DeviceManagerInternal.disconnectedReason == CommProxyStatus.InsufficientEncryption)
            {
                disConnectStatus = CommProxyStatus.InsufficientEncryption;
            }
            else if (DeviceManagerInternal.disconnectedReason == CommProxyStatus.SupervisionTimeout)
            {
                disConnectStatus = CommProxyStatus.SupervisionTimeout;
            }

            // The GATT is closed and PulseAll sent while the lock is held, so a waiting Disconnect
            // or EndSession resumes only after the close.
            lock (disconnectLock)
            {
                if (curGatt != null)
                {
                    curGatt.Disconnect();
                    curGatt.Close();
                }
                Monitor.PulseAll(disconnectLock);
            }

            if (DeviceManagerInternal.currentDevice != null)
            {
                BLECommProxyTrace.TraceDebug("(AndroidDM).DeviceDisconnected: serial#["
                        + DeviceManagerInternal.currentDevice.SerialNumber + "], status["
                        + disConnectStatus.ToString() + "]");
            }
            else
            {
                BLECommProxyTrace.TraceDebug("(AndroidDM).DeviceDisconnected: Unknown device status["
                        + disConnectStatus.ToString() + "]");
            }

            // Every reason except SupervisionTimeout is delivered at once, and only when a current
            // device entry exists.
            if (disConnectStatus != CommProxyStatus.SupervisionTimeout)
            {
                if (DeviceManagerInternal.currentDevice != null)
                {
                    DeviceManagerInternal.currentDevice.disconnected(disConnectStatus);
                }
            }
            else
            {
                //Supervision timeout
                supervisionTimeoutRetryTimer.Interval = supervisonTimeoutDelay;
                supervisionTimeoutRetryTimer.Elapsed += new ElapsedEventHandler(OnSupervisionTimeoutRetryTimeout);
                // One-shot: the report is made only if no driver connection, Disconnect or new
                // OnDisconnected stops the timer and clears supervisionTimerRunning first.
                supervisionTimeoutRetryTimer.AutoReset = false;
                supervisionTimeoutRetryTimer.Start();
                supervisionTimerRunning = true;
            }
        }

        private void onFindDevicesPerformanceTimeout(System.Object sender, ElapsedEventArgs e)
        {
            // Restarts the scan once per restart period while the search is running. Stopping and
            // starting again with the same filter and settings keeps results coming, and
            // restarting the one-shot timer schedules the next round. When the state is no longer
            // DeviceSearch the timer is not restarted and the cycle ends.
            BLECommProxyTrace.TraceDebug("(AndroidDM).onFindDevicePerformanceTimeout");

            if (DeviceManagerInternal.State == DeviceManagerState.DeviceSearch)
            {
                //Stop Scanning and restart for every performance retry timeout interval
                bluetoothAdapter.BluetoothLeScanner.StopScan(bleScanCallback);
                ScanFilter scanFilter = new ScanFilter.Builder()
                                            .SetServiceUuid(new Android.OS.ParcelUuid(AppServiceUUID))
                                            .Build();
                List<ScanFilter> scanFilters = new List<ScanFilter>();
                scanFilters.Add(scanFilter);

                ScanSettings scanSettings = new ScanSettings.Builder()
                                                       .SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency)
                                                       .SetReportDelay(0)
                                                       .Build();

                bluetoothAdapter.BluetoothLeScanner.StartScan(scanFilters, scanSettings, bleScanCallback);
                findDevicesPerformanceRetryTimer.Start();
            }
        }

        // Create timer for handling supervision timeout retry
        private void OnSupervisionTimeoutRetryTimeout(Object source, ElapsedEventArgs e)
        {
            // A tick queued before Stop finds the flag cleared and reports nothing.
            if (supervisionTimerRunning)
            {
                BLECommProxyTrace.TraceDebug("onSupervisionTimeout expired");
                supervisionTimeoutRetryTimer.Stop();
                supervisionTimerRunning = false;
                DeviceManagerInternal.currentDevice.disconnected(CommProxyStatus.SupervisionTimeout);
            }
        }


        internal void onBluetoothOff()
        {
            // The reason is recorded before the OutOfService event, so anything that reads
            // disconnectedReason while handling the event sees BlePowerOff.
            DeviceManagerInternal.disconnectedReason = CommProxyStatus.BlePowerOff;
            DeviceManagerInternal.processStateEvent(DeviceManagerStateEvent.OutOfService);
        }


        private byte[] CopyOfRange(byte[] src, int start, int end)
        {
            // Copies src from start up to but not including end. Example: start 2 and end 4 give
            // the two bytes at positions 2 and 3. A range past the end of src throws
            // IndexOutOfRangeException.
            int len = end - start;
            byte[] dest = new byte[len];
            for (int i = 0; i < len; i++)
            {
                dest[i] = src[start + i];
            }
            return dest;
        }


        public void OnDeviceFound(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            // Parses one advertisement into length-type-data records and validates the fields it
            // uses. It then creates or updates the peripheral for this address and reports it to
            // DeviceManagerInternal. Any malformed record makes the whole advertisement be
            // ignored, and an exception, such as a record running past the buffer, is logged and
            // drops it.
            string bleName = device.Name;
            // Advertisements are ignored without a device name, outside DeviceSearch, after a
            // stop-find request, or during a telemetry break.
            if ((bleName == null) || (DeviceManagerInternal.State != DeviceManagerState.DeviceSearch) || stopFindDeviceInitated || breakTelemetryEnabled)
                return;

            string peripheralUUID = device.Address;
            bool bondable = false;
            byte agentMode = 0;
            byte alertStatus = 0;
            bool calibrationSupported = false;
            // 0xFF stays as the transmit power when no TXPowerLevel record is present. A record's
            // byte replaces it, giving a value from 0 to 255.
            int txPowerLevel = 0xFF;
            bool manufactureDataPresent = false;
            byte[] manufactureData = new byte[Constants.ManufactureDataLength];

            FirmwareApplicationType fwAppType = FirmwareApplicationType.Unknown;

            List<AdvertisedRecord> aDRecordArray = new List<AdvertisedRecord>();

            
                
                try
                {
                    UsageStatsManager usageStatsManager = (UsageStatsManager)Android.App.Application.Context.GetSystemService(Context.UsageStatsService);
                    var standbyBucket = usageStatsManager.AppStandbyBucket;
                    // Standby buckets above Active mean more restrictions on the app, so only
                    // those are logged alongside scan results.
                    if (standbyBucket > StandbyBucket.Active) 
                        BLECommProxyTrace.TraceInfo($"AppStandbyBucket: {standbyBucket}");
                    // Each record is a length byte followed by that many bytes, starting with the
                    // type. Example: for bytes 03 16 73 FE, len is 3, type is 0x16 and data is 73
                    // FE, and index then moves from 1 to 4, the next record's length byte.
                    int len = 0, type = 0, index = 0;

                    while (index < scanRecord.Length)
                    {
                        len = scanRecord[index++];
                        // A zero length or zero type marks padding after the last record, so
                        // parsing stops there.
                        if (len == 0)
                            break;

                        type = scanRecord[index];
                        if (type == 0)
                            break;
                        byte[] data = CopyOfRange(scanRecord, index + 1, index + len);

                        aDRecordArray.Add(new AdvertisedRecord(len, type, data));

                        index += len;
                    }

                    // An advertisement with no records carries nothing to report.
                    if (aDRecordArray.Count == 0)
                        return;
                    // Records are checked in order, and the first one that fails validation ends
                    // the method without reporting. Types not listed are skipped.
                    foreach (AdvertisedRecord record in aDRecordArray)
                    {
                        switch (record.Type)
                        {
                            case (int)Constants.AdvertisementDataType.ServiceDataUUID16:
                            case (int)Constants.AdvertisementDataType.ServiceDataUUID128:
                                // Service-data UUID records must be exactly two bytes and match
                                // 0x72 0xFE or 0x73 0xFE. The && binds first, so the check fails
                                // when the first byte matches neither value or the second byte is
                                // not 0xFE.
                                if (record.Data.Length != 2)
                                    return;
                                //Check for higibit service  0x72 0xFE or 0x73 0xFE  
                                if (record.Data[0] != 0x73 && record.Data[0] != 0x72 || record.Data[1] != 0xFE)
                                    return;   //should be the last record with service data
                                break;

                            case (int)Constants.AdvertisementDataType.TXPowerLevel:
                                // The power record must hold exactly one byte. Its presence sets
                                // calibrationSupported, which lets a later sighting overwrite the
                                // stored power level.
                                if (record.Data.Length != 1)
                                    return;
                                //Obsolete kept for backward compatibility
                                calibrationSupported = true;
                                txPowerLevel = record.Data[0];
                                break;

                            case (int)Constants.AdvertisementDataType.ServiceData:
                                if (record.Data.Length < 2)
                                    return;
                                // Example: data bytes 0x05 0x06 give bondable true (0x05 & 1),
                                // agentMode 5, fwAppType from 0x06 & 3, which is 2, and
                                // alertStatus 6.
                                bondable = ((record.Data[0] & 0x01) == 0x01);
                                agentMode = record.Data[0];
                                fwAppType = (FirmwareApplicationType)((record.Data[1] & 0x03));
                                alertStatus = record.Data[1];
                                break;

                            case (int)Constants.AdvertisementDataType.ManufactureData:
                                // record.Length counts the type byte, so this requires exactly
                                // ManufactureDataLength data bytes, which are copied into
                                // manufactureData.
                                if (record.Length != (Constants.ManufactureDataLength + 1))
                                    return;
                                manufactureDataPresent = true;
                                Array.Copy(record.Data, 0, manufactureData, 0, Constants.ManufactureDataLength);
                                break;

                            case (int)Constants.AdvertisementDataType.Flags:
                                break;

                            case (int)Constants.AdvertisementDataType.IncompleteListofServices:
                                break;
                        }
                    }

                    //Device Found
                    AndroidBluetoothPeripheral aperipheral = null;

                    //Did we see advertisement from this device ever ?
                    if (!UUIDtoPeripheralTbl.ContainsKey(peripheralUUID))
                    {
                        // A first sighting needs manufacture data to build a full entry. Without
                        // it, an entry is built only when the address matches the identifier from
                        // the find setup and that setup provides serial and model numbers.
                        if (manufactureDataPresent)
                        {
                            //First advertisement from this device
                            aperipheral = new AndroidBluetoothPeripheral(device, bleName, bondable, agentMode,
                                                                alertStatus, txPowerLevel, fwAppType, manufactureData);

                            UUIDtoPeripheralTbl[peripheralUUID] = aperipheral;
                        }
                        // Devices do not have to send manufacture data on every advertisment.
                        // If there is a device serial number match, allow onDeviceFound for a
                        // partial to enable disconnect from a bonded phone with no advertising
                        // data in this interval.
                        else if ( DeviceManagerInternal.findDeviceSetup.SerialNum != null
                             && DeviceManagerInternal.findDeviceSetup.ModelNum != null
                             && DeviceManagerInternal.findDeviceSetup.DeviceIdentifier != null
                             && DeviceManagerInternal.findDeviceSetup.DeviceIdentifier.Equals(peripheralUUID) )
                        {
                            aperipheral = new AndroidBluetoothPeripheral(device, bleName, bondable, agentMode,
                                                                alertStatus, txPowerLevel, fwAppType, DeviceManagerInternal.findDeviceSetup.SerialNum,
                                                                DeviceManagerInternal.findDeviceSetup.ModelNum);

                            UUIDtoPeripheralTbl[peripheralUUID] = aperipheral;                                              
                        }
                        else
                        {
                            // Nothing is stored, so a later advertisement from this address is
                            // handled again as a first sighting.
                            BLECommProxyTrace.TraceInfo("(AndroidDM).OnDeviceFound incomplete advertising data.");
                        }
                    }
                    else
                    {

                        //Not the first advertisement 
                        aperipheral = UUIDtoPeripheralTbl[peripheralUUID];
                        // Later sightings refresh the mode and status fields every time. The power
                        // level changes only when a power record was present, and serial and model
                        // are decoded again only when manufacture data was present.
                        aperipheral.bondable = bondable;
                        aperipheral.agentMode = agentMode;
                        aperipheral.alertStatus = alertStatus;
                        aperipheral.deviceEntry.m_fwAppType = fwAppType;

                        if (calibrationSupported)
                            aperipheral.deviceEntry.m_txPowerLevel = txPowerLevel;
                        if (manufactureDataPresent)
                        {
                            aperipheral.deviceEntry.decodeModelSerialNumbers(manufactureData);
                        }
                    }
                    // invoke onDeviceFound() with the peripheral device is is available
                    if ((aperipheral != null) && (aperipheral.deviceEntry != null))
                    {
                        // Each valid sighting is reported, including repeats from known
                        // peripherals, with the scan's RSSI and the latest status and mode bytes.
                        DeviceManagerInternal.Instance.onDeviceFound(CommProxyStatus.Success,
                                                            aperipheral.deviceEntry, rssi, aperipheral.alertStatus, aperipheral.agentMode);
                    }
                }
                catch (Exception e)
                {
                    BLECommProxyTrace.TraceError("DeviceFound Error" + e.Message + " " + e.StackTrace);
                }
        }

        private CommProxyStatus AndroidBuildInfo()
        {
            // Logs the OS release, SDK level, incremental build, security patch, manufacturer and
            // product on one trace line. A null value is replaced by an empty string so each field
            // still prints between its braces. The result is always Success.
            CommProxyStatus result = CommProxyStatus.Success;
            string build_VERSION_Release = Android.OS.Build.VERSION.Release;
            if (build_VERSION_Release == null)
            {
                build_VERSION_Release = string.Empty;
            }
            string build_VERSION_SdkInt = Android.OS.Build.VERSION.SdkInt.ToString();
            if (build_VERSION_SdkInt == null)
            {
                build_VERSION_SdkInt = string.Empty;
            }
            string build_VERSION_Incremental = Android.OS.Build.VERSION.Incremental;
            if (build_VERSION_Incremental == null)
            {
                build_VERSION_Incremental = string.Empty;
            }
            string build_VERSION_SecurityPatch = Android.OS.Build.VERSION.SecurityPatch;
            if (build_VERSION_SecurityPatch == null)
            {
                build_VERSION_SecurityPatch = string.Empty;
            }
            string build_Manufacturer = Android.OS.Build.Manufacturer;
            if (build_Manufacturer == null)
            {
                build_Manufacturer = string.Empty;
            }
            string build_product = Android.OS.Build.Product;
            if (build_product == null)
            {
                build_product = string.Empty;
            }

            BLECommProxyTrace.TraceInfo("Android Build Information: " +
                                        "Build.VERSION.Release = {" + build_VERSION_Release + "}, " +
                                        "Build.VERSION.SdkInt = {" + build_VERSION_SdkInt + "}, " +
                                        "Build.VERSION.Incremental = {" + build_VERSION_Incremental + "}, " +
                                        "Build.VERSION.SecurityPatch = {" + build_VERSION_SecurityPatch + "},  " +
                                        "Build.Manufacturer = {" + build_Manufacturer + "}, " +
                                        "Build.Product = {" + build_product + "}"
                                        );
            return result;
        }
    }
}
