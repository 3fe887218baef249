// Stands in for Android: the far end of the Bluetooth LE radio. This is the one interface through
// which the stand-in's Android.Bluetooth reaches a peripheral; the app's code never sees it.
using System;
using System.Collections.Generic;

namespace Android.StandIn
{
    /// <summary>
    /// A Bluetooth LE peripheral in the phone's radio range (put it in Phone.Peripherals).
    /// <para>
    /// What the app does reaches it as follows: a scan reports its Advertisement; ConnectGatt calls
    /// Connected; the services the app discovers are its Services, each characteristic with a
    /// client configuration descriptor (0x2902) that the app writes to enable notifications;
    /// WriteCharacteristic calls Write; Disconnect, Close or the adapter going off calls
    /// Disconnected; CreateBond, once the app answers the pairing request with SetPin, calls Pair.
    /// </para>
    /// <para>
    /// Threads: the stand-in calls the peripheral on a thread of the link's own, one call at a
    /// time and in the app's order, never on the app's threads. What the peripheral sends (notify,
    /// drop) may be called from any thread; it reaches the app's BluetoothGattCallback later, on
    /// the connection's callback thread, as Android gives them.
    /// </para>
    /// </summary>
    public interface IBlePeripheral
    {
        /// <summary>Its device address, e.g. "C0:FF:EE:00:00:01".</summary>
        string Address { get; }

        /// <summary>The name it advertises; the app's BluetoothDevice.Name.</summary>
        string Name { get; }

        /// <summary>
        /// Its advertising data as sent on air, AD structures [length][type][data...]; null while it
        /// does not advertise. A scan filter on a service UUID matches the UUID in its 16-, 32- or
        /// 128-bit service UUID lists (AD types 0x02 to 0x07).
        /// </summary>
        byte[] Advertisement { get; }

        /// <summary>Its GATT services: each service's UUID and its characteristics' UUIDs.</summary>
        IReadOnlyDictionary<Guid, Guid[]> Services { get; }

        /// <summary>
        /// The phone connected. Call notify(characteristic, value) to send a notification (the app
        /// gets those it has enabled), and drop() to end the link from this side (the app sees the
        /// peer terminate it, status 19).
        /// </summary>
        void Connected(Action<Guid, byte[]> notify, Action drop);

        /// <summary>The phone ended the link, or lost it.</summary>
        void Disconnected();

        /// <summary>The phone wrote the value to the characteristic.</summary>
        void Write(Guid characteristic, byte[] value);

        /// <summary>The phone pairs with the PIN it was given; true bonds them, false fails the bond.</summary>
        bool Pair(byte[] pin);
    }
}
