namespace Cytebex.Services.Platform.Configuration
{
    /// <summary>
    /// Ordered from weakest to strongest. Only ConnectedReachable means the internet was confirmed
    /// reachable. Connected is just a local link.
    /// </summary>
    public enum ConnectivityStatus
    {
        /// <summary>
        /// There is no connectivity.
        /// </summary>
        None,

        /// <summary>
        /// There is a local connection to the internet, but that does not indicate the level of connectivity to the cloud.
        /// </summary>
        Connected,

        /// <summary>
        /// We have confirmed that the internet is actually reachable, as opposed to just a local connection.
        /// </summary>
        ConnectedReachable
    }
}
