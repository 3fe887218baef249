// Stands in for the platform half of Xamarin.Essentials' Battery: read from this machine's power supply
// (/sys/class/power_supply); a machine without a battery runs on mains.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Xamarin.Essentials
{
    public enum BatteryState
    {
        Unknown,
        Charging,
        Discharging,
        Full,
        NotCharging,
        NotPresent
    }

    public enum BatteryPowerSource
    {
        Unknown,
        Battery,
        AC,
        Usb
    }

    public enum EnergySaverStatus
    {
        Unknown,
        On,
        Off
    }

    public class BatteryInfoChangedEventArgs : EventArgs
    {
        public BatteryInfoChangedEventArgs(double level, BatteryState state, BatteryPowerSource source)
        {
            ChargeLevel = level;
            State = state;
            PowerSource = source;
        }

        public double ChargeLevel { get; }
        public BatteryState State { get; }
        public BatteryPowerSource PowerSource { get; }
    }

    public class EnergySaverStatusChangedEventArgs : EventArgs
    {
        public EnergySaverStatusChangedEventArgs(EnergySaverStatus saverStatus)
        {
            EnergySaverStatus = saverStatus;
        }

        public EnergySaverStatus EnergySaverStatus { get; }
    }

    /// <summary>
    /// The machine's battery, looked at once a minute for the change events. The machine has no energy
    /// saver, so it is always off.
    /// </summary>
    public static class Battery
    {
        private const string PowerSupply = "/sys/class/power_supply";

        /// <summary>
        /// Polls every minute from the class's first use, with or without subscribers, while
        /// Xamarin.Essentials on Android listens for the battery broadcast only while
        /// BatteryInfoChanged has handlers.
        /// </summary>
        private static readonly Timer poll = new Timer(_ => Poll(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        private static (double, BatteryState, BatteryPowerSource) last = Read();

        private static string Value(string supply, string name)
        {
            var path = Path.Combine(supply, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private static (double level, BatteryState state, BatteryPowerSource source) Read()
        {
            var supplies = Directory.Exists(PowerSupply) ? Directory.GetDirectories(PowerSupply) : new string[0];
            var battery = supplies.FirstOrDefault(s => Value(s, "type") == "Battery");
            var online = supplies.FirstOrDefault(s => Value(s, "type") != "Battery" && Value(s, "online") == "1");
            var source = online == null ? BatteryPowerSource.Battery : Value(online, "type") == "USB" ? BatteryPowerSource.Usb : BatteryPowerSource.AC;
            if (battery == null)
            {
                return (1.0, BatteryState.NotPresent, BatteryPowerSource.AC);
            }
            var state = Value(battery, "status") switch
            {
                "Charging" => BatteryState.Charging,
                "Discharging" => BatteryState.Discharging,
                "Full" => BatteryState.Full,
                "Not charging" => BatteryState.NotCharging,
                _ => BatteryState.Unknown
            };
            return (int.TryParse(Value(battery, "capacity"), out var capacity) ? capacity / 100.0 : 1.0, state, source);
        }

        private static void Poll()
        {
            var now = Read();
            if (now != last)
            {
                last = now;
                MainThread.BeginInvokeOnMainThread(() => BatteryInfoChanged?.Invoke(null, new BatteryInfoChangedEventArgs(now.Item1, now.Item2, now.Item3)));
            }
        }

        public static double ChargeLevel => Read().level;
        public static BatteryState State => Read().state;
        public static BatteryPowerSource PowerSource => Read().source;
        /// <summary>
        /// Always Off in this stub, even after Phone.SetPowerSave turns on the saver that
        /// PowerManager.IsPowerSaveMode reads; Xamarin.Essentials on Android reports On while power
        /// save mode is on.
        /// </summary>
        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;

        /// <summary>
        /// Raised on the main thread when the charge, state or power source changes.
        /// </summary>
        public static event EventHandler<BatteryInfoChangedEventArgs> BatteryInfoChanged;

        /// <summary>
        /// Never raised: the saver never changes.
        /// </summary>
        public static event EventHandler<EnergySaverStatusChangedEventArgs> EnergySaverStatusChanged;
    }
}
