/*
 * Carries a new connectivity status and the connection profiles supplied by whoever raises the
 * change; both are fixed in the constructor and exposed read-only, with the profile sequence
 * stored exactly as it was passed.
 */
namespace Cytebex.Platform.Configuration
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Maui.Networking;

    /// <summary>
    /// Connectivity status changed.
    /// </summary>
    public class ConnectivityStatusChangedEventArgs : EventArgs
    {
        public ConnectivityStatusChangedEventArgs(ConnectivityStatus connectivityStatus, IEnumerable<ConnectionProfile> connectionProfiles)
        {
            ConnectivityStatus = connectivityStatus;
            ConnectionProfiles = connectionProfiles;
        }

        public ConnectivityStatus ConnectivityStatus { get; }

        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }
}
