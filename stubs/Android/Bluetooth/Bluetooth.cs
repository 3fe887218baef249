// Stands in for Android: Android.Bluetooth, the phone's Bluetooth LE radio. It reaches peripherals
// through StandIn.IBlePeripheral (StandIn.Phone.Peripherals), keeps bonds in the phone's system
// store, and gives the app its callbacks and broadcasts on other threads, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Android.Bluetooth
{
    /// <summary>Adapter states.</summary>
    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13,
    }

    /// <summary>Bond states.</summary>
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12,
    }

    /// <summary>How a pairing request wants to be answered.</summary>
    public enum PairingVariant
    {
        Pin = 0,
        Passkey = 1,
        PasskeyConfirmation = 2,
        Consent = 3,
    }

    /// <summary>GATT statuses; connection statuses are passed as their numbers (19 peer terminated, 133 error).</summary>
    public enum GattStatus
    {
        Success = 0,
        Failure = 257,
    }

    /// <summary>Connection states.</summary>
    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
    }

    /// <summary>Characteristic write types.</summary>
    public enum GattWriteType
    {
        NoResponse = 1,
        Default = 2,
        Signed = 4,
    }

    /// <summary>The Bluetooth system service.</summary>
    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal BluetoothManager() { }

        /// <summary>The phone's adapter.</summary>
        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    /// <summary>
    /// The phone's Bluetooth adapter. It is on unless switched off (Disable; the state lasts from
    /// one start to the next); each switch is broadcast with ActionStateChanged.
    /// </summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        private readonly Dictionary<string, BluetoothDevice> devices = new Dictionary<string, BluetoothDevice>();
        private readonly LE.BluetoothLeScanner scanner = new LE.BluetoothLeScanner();
        private State state = SystemStore.Get("global/bluetooth_on") == "0" ? State.Off : State.On;

        private BluetoothAdapter() { }

        /// <summary>The phone's adapter.</summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>True while on.</summary>
        public bool IsEnabled => state == State.On;

        /// <summary>The LE scanner; null while the adapter is off.</summary>
        public LE.BluetoothLeScanner BluetoothLeScanner => IsEnabled ? scanner : null;

        /// <summary>The device with the address.</summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            lock (devices)
            {
                if (!devices.TryGetValue(address, out var device)) devices[address] = device = new BluetoothDevice(address);
                return device;
            }
        }

        /// <summary>Switches the adapter on.</summary>
        public bool Enable() => Switch(State.TurningOn, State.On);

        /// <summary>Switches the adapter off: scans stop and connections drop.</summary>
        public bool Disable() => Switch(State.TurningOff, State.Off);

        private bool Switch(State through, State to)
        {
            lock (this)
            {
                if (state == to || state == through) return true;
                state = through;
            }
            Task.Run(() =>
            {
                Broadcast(through);
                if (to == State.Off)
                {
                    scanner.StopAll();
                    BluetoothDevice[] all;
                    lock (devices) all = devices.Values.ToArray();
                    foreach (var device in all) device.Lost();
                }
                lock (this) state = to;
                SystemStore.Set("global/bluetooth_on", to == State.On ? "1" : "0");
                Broadcast(to);
            });
            return true;
        }

        private static void Broadcast(State now) =>
            ContextImpl.Instance.SendBroadcast(new Intent(ActionStateChanged).PutExtra(ExtraState, (int)now));

        /// <summary>The peripheral with the address, if the adapter is on and it is in range.</summary>
        internal IBlePeripheral InRange(string address) =>
            IsEnabled ? Phone.Snapshot(Phone.Peripherals).FirstOrDefault(p => p.Address == address) : null;
    }

    /// <summary>A remote device, known by its address.</summary>
    public sealed class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionBondStateChanged = "android.bluetooth.device.action.BOND_STATE_CHANGED";
        public const string ActionPairingRequest = "android.bluetooth.device.action.PAIRING_REQUEST";
        public const string ExtraBondState = "android.bluetooth.device.extra.BOND_STATE";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraPairingVariant = "android.bluetooth.device.extra.PAIRING_VARIANT";
        public const string ExtraPreviousBondState = "android.bluetooth.device.extra.PREVIOUS_BOND_STATE";

        /// <summary>How long a pairing request waits for its PIN, as Android's pairing dialog does.</summary>
        private static readonly TimeSpan PairingTimeout = TimeSpan.FromSeconds(30);

        private readonly List<BluetoothGatt> gatts = new List<BluetoothGatt>();
        private string name;
        private TaskCompletionSource<byte[]> pin;

        internal BluetoothDevice(string address) { Address = address; }

        /// <summary>Its address.</summary>
        public string Address { get; }

        /// <summary>Its name, as last seen on air; null if never seen.</summary>
        public string Name => name = BluetoothAdapter.DefaultAdapter.InRange(Address)?.Name ?? name;

        /// <summary>Its bond with the phone.</summary>
        public Bond BondState
        {
            get
            {
                lock (this) if (pin != null) return Bond.Bonding;
                return SystemStore.Get("bond/" + Address) == "1" ? Bond.Bonded : Bond.None;
            }
        }

        /// <summary>
        /// Starts bonding: broadcasts Bonding, then a PIN pairing request that the app answers with
        /// SetPin; the peripheral takes or refuses the PIN and Bonded or None is broadcast. False
        /// when the adapter is off or a bond exists or is being made.
        /// </summary>
        public bool CreateBond()
        {
            lock (this)
            {
                if (!BluetoothAdapter.DefaultAdapter.IsEnabled || pin != null || BondState != Bond.None) return false;
                pin = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            var entered = pin.Task;
            Task.Run(() =>
            {
                SendBondState(Bond.Bonding, Bond.None);
                ContextImpl.Instance.SendBroadcast(new Intent(ActionPairingRequest).PutExtra(ExtraDevice, this).PutExtra(ExtraPairingVariant, (int)PairingVariant.Pin));
                var bonded = entered.Wait(PairingTimeout) && BluetoothAdapter.DefaultAdapter.InRange(Address)?.Pair(entered.Result) == true;
                if (bonded) SystemStore.Set("bond/" + Address, "1");
                lock (this) pin = null;
                SendBondState(bonded ? Bond.Bonded : Bond.None, Bond.Bonding);
            });
            return true;
        }

        /// <summary>Answers the pending pairing request with the PIN; false when none is pending.</summary>
        public bool SetPin(byte[] pin)
        {
            lock (this) return this.pin?.TrySetResult((byte[])pin.Clone()) ?? false;
        }

        private void SendBondState(Bond now, Bond before) =>
            ContextImpl.Instance.SendBroadcast(new Intent(ActionBondStateChanged).PutExtra(ExtraDevice, this).PutExtra(ExtraBondState, (int)now).PutExtra(ExtraPreviousBondState, (int)before));

        /// <summary>Connects to the device's GATT server; the callback hears of the result.</summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            lock (gatts) gatts.Add(gatt);
            gatt.Connect();
            return gatt;
        }

        internal void Closed(BluetoothGatt gatt)
        {
            lock (gatts) gatts.Remove(gatt);
        }

        /// <summary>The adapter went off: every link drops.</summary>
        internal void Lost()
        {
            BluetoothGatt[] open;
            lock (gatts) open = gatts.ToArray();
            foreach (var gatt in open) gatt.Lost();
        }

        /// <inheritdoc/>
        public override string ToString() => Address;
    }

    /// <summary>
    /// A GATT client connection. Its calls reach the peripheral on the link's thread; the callback
    /// hears of each result on the connection's callback thread, in order, until Close.
    /// </summary>
    public sealed class BluetoothGatt : Java.Lang.Object
    {
        /// <summary>How long a direct connection is tried before it fails with status 133, as on Android.</summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
        private const int StatusPeerTerminated = 19;
        private const int StatusError = 133;
        private const int MaxMtu = 517;
        private const int Rssi = -55;

        private readonly BluetoothDevice device;
        private readonly BluetoothGattCallback callback;
        private readonly Looper air = Looper.StartThread("bluetooth-link");
        private readonly Looper binder = Looper.StartThread("binder-gatt");
        private readonly List<BluetoothGattService> services = new List<BluetoothGattService>();
        private readonly HashSet<Java.Util.UUID> notifying = new HashSet<Java.Util.UUID>();
        private IBlePeripheral peripheral;
        private ProfileState state = ProfileState.Connecting;
        private bool closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
        }

        internal void Connect()
        {
            air.Post(() =>
            {
                if (closed) return;
                var found = BluetoothAdapter.DefaultAdapter.InRange(device.Address);
                if (found == null)
                {
                    Task.Delay(ConnectTimeout).ContinueWith(_ => air.Post(() =>
                    {
                        if (state != ProfileState.Connecting) return;
                        state = ProfileState.Disconnected;
                        Callback(() => callback.OnConnectionStateChange(this, (GattStatus)StatusError, ProfileState.Disconnected));
                    }));
                    return;
                }
                peripheral = found;
                state = ProfileState.Connected;
                found.Connected(Notified, () => air.Post(() => Drop(StatusPeerTerminated, false)));
                Callback(() => callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
            });
        }

        private void Notified(Guid uuid, byte[] value)
        {
            var copy = (byte[])value.Clone();
            air.Post(() =>
            {
                if (state != ProfileState.Connected) return;
                BluetoothGattCharacteristic characteristic;
                lock (services) characteristic = services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.Guid == uuid);
                lock (notifying) if (characteristic == null || !notifying.Contains(characteristic.Uuid) || !characteristic.Subscribed) return;
                Callback(() =>
                {
                    characteristic.SetValue(copy);
                    callback.OnCharacteristicChanged(this, characteristic);
                });
            });
        }

        /// <summary>The link ends: the peripheral is told unless it ended it, and the app hears of it.</summary>
        private void Drop(int status, bool tellPeripheral)
        {
            if (state == ProfileState.Disconnected) return;
            var wasConnected = state == ProfileState.Connected;
            state = ProfileState.Disconnected;
            if (wasConnected && tellPeripheral) peripheral.Disconnected();
            Callback(() => callback.OnConnectionStateChange(this, (GattStatus)status, ProfileState.Disconnected));
        }

        internal void Lost() => air.Post(() => Drop((int)GattStatus.Failure, true));

        private void Callback(Action action) => binder.Post(() => { if (!closed) action(); });

        private bool Do(Action onLink)
        {
            if (closed || state != ProfileState.Connected) return false;
            air.Post(() => { if (state == ProfileState.Connected) onLink(); });
            return true;
        }

        /// <summary>Asks for the MTU; OnMtuChanged tells what was agreed.</summary>
        public bool RequestMtu(int mtu) => Do(() => Callback(() => callback.OnMtuChanged(this, Math.Min(mtu, MaxMtu), GattStatus.Success)));

        /// <summary>Discovers the peripheral's services; OnServicesDiscovered follows.</summary>
        public bool DiscoverServices() => Do(() =>
        {
            var found = peripheral.Services.Select(s => new BluetoothGattService(Java.Util.UUID.From(s.Key), s.Value)).ToList();
            Callback(() =>
            {
                lock (services)
                {
                    services.Clear();
                    services.AddRange(found);
                }
                callback.OnServicesDiscovered(this, GattStatus.Success);
            });
        });

        /// <summary>A discovered service, or null.</summary>
        public BluetoothGattService GetService(Java.Util.UUID uuid)
        {
            lock (services) return services.FirstOrDefault(s => s.Uuid.Equals(uuid));
        }

        /// <summary>Lets the app hear the characteristic's notifications (once its descriptor enables them).</summary>
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (characteristic == null) return false;
            lock (notifying) { if (enable) notifying.Add(characteristic.Uuid); else notifying.Remove(characteristic.Uuid); }
            return true;
        }

        /// <summary>Writes the descriptor's value; OnDescriptorWrite follows.</summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = descriptor.GetValue() ?? Array.Empty<byte>();
            return Do(() =>
            {
                if (descriptor.Uuid.Equals(BluetoothGattDescriptor.ClientConfiguration)) descriptor.Characteristic.Subscribed = value.Length > 0 && (value[0] & 1) != 0;
                Callback(() => callback.OnDescriptorWrite(this, descriptor, GattStatus.Success));
            });
        }

        /// <summary>Sends the characteristic's value to the peripheral; OnCharacteristicWrite follows.</summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = characteristic.GetValue() ?? Array.Empty<byte>();
            return Do(() =>
            {
                peripheral.Write(characteristic.Uuid.Guid, value);
                Callback(() => callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success));
            });
        }

        /// <summary>Reads the signal strength; OnReadRemoteRssi follows.</summary>
        public bool ReadRemoteRssi() => Do(() => Callback(() => callback.OnReadRemoteRssi(this, Rssi, GattStatus.Success)));

        /// <summary>Ends the connection (or the attempt); OnConnectionStateChange follows.</summary>
        public void Disconnect() => air.Post(() => Drop((int)GattStatus.Success, true));

        /// <summary>Ends the connection and stops all callbacks.</summary>
        public void Close()
        {
            closed = true;
            air.Post(() =>
            {
                if (state == ProfileState.Connected) peripheral.Disconnected();
                state = ProfileState.Disconnected;
                air.Quit();
                binder.Quit();
            });
            device.Closed(this);
        }
    }

    /// <summary>Hears of a GATT connection's results.</summary>
    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [Runtime.GeneratedEnum] GattStatus status, [Runtime.GeneratedEnum] ProfileState newState) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, [Runtime.GeneratedEnum] GattStatus status) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [Runtime.GeneratedEnum] GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [Runtime.GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [Runtime.GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [Runtime.GeneratedEnum] GattStatus status) { }
    }

    /// <summary>A discovered service.</summary>
    public sealed class BluetoothGattService : Java.Lang.Object
    {
        internal BluetoothGattService(Java.Util.UUID uuid, IEnumerable<Guid> characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics.Select(c => new BluetoothGattCharacteristic(this, Java.Util.UUID.From(c))).ToList();
        }

        public Java.Util.UUID Uuid { get; }
        internal IList<BluetoothGattCharacteristic> Characteristics { get; }

        /// <summary>The characteristic, or null.</summary>
        public BluetoothGattCharacteristic GetCharacteristic(Java.Util.UUID uuid) => Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    /// <summary>A characteristic of a discovered service.</summary>
    public sealed class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private byte[] value;

        internal BluetoothGattCharacteristic(BluetoothGattService service, Java.Util.UUID uuid)
        {
            Service = service;
            Uuid = uuid;
            Descriptors = new List<BluetoothGattDescriptor> { new BluetoothGattDescriptor(this, BluetoothGattDescriptor.ClientConfiguration) };
        }

        public BluetoothGattService Service { get; }
        public Java.Util.UUID Uuid { get; }
        public GattWriteType WriteType { get; set; } = GattWriteType.Default;
        internal IList<BluetoothGattDescriptor> Descriptors { get; }
        internal bool Subscribed { get; set; }

        /// <summary>The value last set or notified.</summary>
        public byte[] GetValue() => value;

        /// <summary>Sets the value to write.</summary>
        public bool SetValue(byte[] value)
        {
            this.value = value == null ? null : (byte[])value.Clone();
            return true;
        }

        /// <summary>The descriptor, or null.</summary>
        public BluetoothGattDescriptor GetDescriptor(Java.Util.UUID uuid) => Descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
    }

    /// <summary>A descriptor of a characteristic.</summary>
    public sealed class BluetoothGattDescriptor : Java.Lang.Object
    {
        internal static readonly Java.Util.UUID ClientConfiguration = Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        private byte[] value;

        internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic, Java.Util.UUID uuid)
        {
            Characteristic = characteristic;
            Uuid = uuid;
        }

        /// <summary>The client configuration value that enables notifications.</summary>
        public static IList<byte> EnableNotificationValue => new byte[] { 0x01, 0x00 };

        public BluetoothGattCharacteristic Characteristic { get; }
        public Java.Util.UUID Uuid { get; }

        public byte[] GetValue() => value;

        /// <summary>Sets the value to write.</summary>
        public bool SetValue(byte[] value)
        {
            this.value = (byte[])value.Clone();
            return true;
        }
    }
}
