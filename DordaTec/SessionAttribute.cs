namespace DordaTec
{
    /// <summary>
    /// Keys for session settings. No explicit values are given, so each member's number comes from
    /// its position and inserting a member shifts all later ones. CAPublicKey is read rather than
    /// set, while the other members are settings. The ConnParams entries come in Normal Battery
    /// Mode and Low Battery Mode sets, each with minimum interval, maximum interval, latency and
    /// supervision timeout. SupervisionTimeoutDelay is its own entry, separate from those two
    /// per-mode supervision timeouts.
    /// </summary>
    public enum SessionAttribute
    {
        /// <summary>
        /// Set the serial number of the Agent to Scan for.
        /// </summary>
        DeviceSerialNumber,
        
        /// <summary>
        /// Set the Proxy's RSSI.
        /// </summary>
        ProxyRssi,
        
        /// <summary>
        /// Set the default communication protocol used during pairing.
        /// </summary>
        DefaultCommProtocolType,
        
        /// <summary>
        /// Original default Relationship (authentication) key used during the early pairing phase.
        /// </summary>
        AuthenticationKey,
        
        /// <summary>
        /// Set the BLE connection status inter connect retry timeout value.
        /// </summary>
        InterConnectRetryTimeout,
        
        /// <summary>
        /// Set the connect retry timeout value.
        /// </summary>
        ConnectRetryTimeout,
        
        /// <summary>
        /// Set the connect retry attempts.
        /// </summary>
        ConnectRetry,
        
        /// <summary>
        /// Set the BLE connection parameters supervision timeout delay.
        /// </summary>
        SupervisionTimeoutDelay,
        
        /// <summary>
        /// Set whether PKI is not supported.
        /// </summary>
        PKINotSupported,
        
        /// <summary>
        /// Set the connection parameters' minimum connection interval in Normal Battery Mode.
        /// </summary>
        ConnParamsNormalMinInterval,
        
        /// <summary>
        /// Set the connection parameters' maximum connection interval in Normal Battery Mode.
        /// </summary>
        ConnParamsNormalMaxInterval,
        
        /// <summary>
        /// Set the connection parameters' latency in Normal Battery Mode.
        /// </summary>
        ConnParamsNormalLatency,
        
        /// <summary>
        /// Set the connection parameters' supervision timeout in Normal Battery Mode.
        /// </summary>
        ConnParamsNormalSupervisionTimeout,
        
        /// <summary>
        /// Set the connection parameters' minimum connection interval in Low Battery Mode.
        /// </summary>
        ConnParamsLowBattMinInterval,
        
        /// <summary>
        /// Set the connection parameters' maximum connection interval in Low Battery Mode.
        /// </summary>
        ConnParamsLowBattMaxInterval,
        
        /// <summary>
        /// Set the connection parameters' latency in Low Battery Mode.
        /// </summary>
        ConnParamsLowBattLatency,
        
        /// <summary>
        /// Set the connection parameters' supervision timeout in Low Battery Mode.
        /// </summary>
        ConnParamsLowBattSupervisionTimeout,
        
        /// <summary>
        /// Set the FIND_DEVICES retry timeout.
        /// </summary>
        FindDevicesRetryTimeout,
        
        /// <summary>
        /// Get the Clinician Access Public Key.
        /// </summary>
        CAPublicKey,
        
        /// <summary>
        /// Set the MTU value to be used during device connections.
        /// </summary>
        ATT_MTU,
        
        /// <summary>
        /// Set the OS bond confirm timeout.
        /// </summary>
        OSBondConfirmTimeout,
        
        /// <summary>
        /// Set the default link encryption yield timeout.
        /// </summary>
        LinkEncryptionYieldTimeout,

        /// <summary>
        /// Set the connection interval used while connecting.
        /// </summary>
        ConnectedInterval,

        /// <summary>
        /// Set the supervision timeout used while connecting.
        /// </summary>
        ConnectedSupervisionTimeout,

        /// <summary>
        /// Set the connection interval used while the link is idle.
        /// </summary>
        IdleInterval,
    }
}
