/*
 * Carries a connectivity status and the accompanying connection profiles as the payload of a
 * connectivity-change event.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace Cytebex.Services.Platform.Configuration
{
    public class ConnectivityStatusChangedEventArgs : EventArgs
    {
        public ConnectivityStatusChangedEventArgs(ConnectivityStatus connectivityStatus, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            ConnectivityStatus = connectivityStatus;
            // The profiles sequence is stored as passed, with no null check, and both values are
            // read-only after construction.
            ConnectionProfiles = connectionProfiles;
        }

        public ConnectivityStatus ConnectivityStatus { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }
}
