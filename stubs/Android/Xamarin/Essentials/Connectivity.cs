// Stands in for the platform half of Xamarin.Essentials' Connectivity: network access and connection
// profiles of the phone, whose one network is its Wi-Fi.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        None,
        Internet
    }

    public enum ConnectionProfile
    {
        Unknown,
        Cellular,
        Ethernet,
        WiFi
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    /// <summary>
    /// The phone is online while its Wi-Fi is on (the user switches it, StandIn.Phone.SetWifi), with
    /// Wi-Fi as its profile.
    /// </summary>
    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => Android.Net.Wifi.WifiManager.On ? NetworkAccess.Internet : NetworkAccess.None;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles =>
            Android.Net.Wifi.WifiManager.On ? new[] { ConnectionProfile.WiFi } : new ConnectionProfile[0];

        /// <summary>
        /// Raised on the main thread when the phone's network comes or goes.
        /// </summary>
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void OnChanged() => MainThread.BeginInvokeOnMainThread(() =>
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles)));
    }
}
