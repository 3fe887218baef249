// Stands in for Android: Android.Bluetooth.LE, the LE scanner. A scan reports, about twice a second,
// each peripheral in StandIn.Phone.Peripherals whose advertisement matches a filter, on the scan's
// own thread as Android's binder thread would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.StandIn;

namespace Android.Bluetooth.LE
{
    /// <summary>Why a scan result is reported.</summary>
    public enum ScanCallbackType
    {
        AllMatches = 1,
        FirstMatch = 2,
        MatchLost = 4,
    }

    /// <summary>Why a scan failed.</summary>
    public enum ScanFailure
    {
        AlreadyStarted = 1,
        ApplicationRegistrationFailed = 2,
        InternalError = 3,
        FeatureUnsupported = 4,
    }

    /// <summary>Scan modes.</summary>
    public enum ScanMode
    {
        Opportunistic = -1,
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2,
    }

    /// <summary>Hears of a scan's results.</summary>
    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([Runtime.GeneratedEnum] ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnScanFailed([Runtime.GeneratedEnum] ScanFailure errorCode) { }
    }

    /// <summary>Hears of advertising; the app only names the type.</summary>
    public abstract class AdvertiseCallback : Java.Lang.Object
    {
    }

    /// <summary>One advertisement seen.</summary>
    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, int rssi, ScanRecord record)
        {
            Device = device;
            Rssi = rssi;
            ScanRecord = record;
        }

        public BluetoothDevice Device { get; }
        public int Rssi { get; }
        public ScanRecord ScanRecord { get; }
    }

    /// <summary>An advertisement's data.</summary>
    public sealed class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] bytes;

        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }

        /// <summary>The raw AD structures.</summary>
        public byte[] GetBytes() => (byte[])bytes.Clone();

        /// <summary>True if a service UUID list in it holds the UUID.</summary>
        internal bool HasServiceUuid(Guid uuid)
        {
            for (var i = 0; i + 1 < bytes.Length && bytes[i] != 0; i += bytes[i] + 1)
            {
                int length = bytes[i] - 1, type = bytes[i + 1], start = i + 2;
                if (start + length > bytes.Length) return false;
                var size = type switch { 0x02 or 0x03 => 2, 0x04 or 0x05 => 4, 0x06 or 0x07 => 16, _ => 0 };
                for (var j = 0; size > 0 && j + size <= length; j += size)
                {
                    var part = bytes.Skip(start + j).Take(size).ToArray();
                    if (ToUuid(part) == uuid) return true;
                }
            }
            return false;
        }

        /// <summary>A 16- or 32-bit UUID (little-endian) on the Bluetooth base UUID, or a 128-bit one.</summary>
        private static Guid ToUuid(byte[] le)
        {
            if (le.Length == 16) return Guid.Parse(Convert.ToHexString(le.Reverse().ToArray()));
            var shortUuid = le.Length == 2 ? BitConverter.ToUInt16(le, 0) : BitConverter.ToUInt32(le, 0);
            return Guid.Parse(shortUuid.ToString("x8") + "-0000-1000-8000-00805f9b34fb");
        }
    }

    /// <summary>What a scan looks for.</summary>
    public sealed class ScanFilter : Java.Lang.Object
    {
        private ScanFilter() { }

        internal Java.Util.UUID ServiceUuid { get; private set; }

        internal bool Matches(ScanRecord record) => ServiceUuid == null || record.HasServiceUuid(ServiceUuid.Guid);

        /// <summary>Builds a filter.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            private readonly ScanFilter filter = new ScanFilter();

            public Builder SetServiceUuid(OS.ParcelUuid serviceUuid) { filter.ServiceUuid = serviceUuid.Uuid; return this; }
            public ScanFilter Build() => filter;
        }
    }

    /// <summary>How a scan runs.</summary>
    public sealed class ScanSettings : Java.Lang.Object
    {
        private ScanSettings() { }

        /// <summary>Builds settings.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            private readonly ScanSettings settings = new ScanSettings();

            public Builder SetScanMode(ScanMode scanMode) => this;
            public Builder SetReportDelay(long reportDelayMillis) => this;
            public ScanSettings Build() => settings;
        }
    }

    /// <summary>The LE scanner.</summary>
    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        /// <summary>Time between two reports of one peripheral.</summary>
        private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);
        private const int Rssi = -60;
        private readonly Dictionary<ScanCallback, CancellationTokenSource> scans = new Dictionary<ScanCallback, CancellationTokenSource>();

        internal BluetoothLeScanner() { }

        /// <summary>Starts reporting matching advertisements to the callback until StopScan.</summary>
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            var stop = new CancellationTokenSource();
            lock (scans)
            {
                if (scans.ContainsKey(callback))
                {
                    new Thread(() => callback.OnScanFailed(ScanFailure.AlreadyStarted)) { IsBackground = true }.Start();
                    return;
                }
                scans[callback] = stop;
            }
            new Thread(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    foreach (var peripheral in Phone.Snapshot(Phone.Peripherals))
                    {
                        var advertisement = peripheral.Advertisement;
                        if (advertisement == null) continue;
                        var record = new ScanRecord((byte[])advertisement.Clone());
                        if (filters != null && filters.Count > 0 && !filters.Any(f => f.Matches(record))) continue;
                        if (stop.IsCancellationRequested) return;
                        var device = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(peripheral.Address);
                        callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device, Rssi, record));
                    }
                    stop.Token.WaitHandle.WaitOne(Interval);
                }
            }) { IsBackground = true, Name = "binder-scan" }.Start();
        }

        /// <summary>Stops the callback's scan.</summary>
        public void StopScan(ScanCallback callback)
        {
            lock (scans)
            {
                if (scans.Remove(callback, out var stop)) stop.Cancel();
            }
        }

        internal void StopAll()
        {
            lock (scans)
            {
                foreach (var stop in scans.Values) stop.Cancel();
                scans.Clear();
            }
        }
    }
}
