namespace DordaTec
{
    /// <summary>
    /// Connection state of the next gen Agent.
    /// </summary>
    public enum NGQConnectionState
    {
        /// <summary>
        /// NGQInvalid is -1, so NGQDisconnected is 0, the default value.
        /// </summary>
        NGQInvalid = -1,
        NGQDisconnected,
        NGQConnected,
        NGQNonSecured,
        NGQBonded,
        NGQSessionInitiated,
        NGQSessionConnected,
        NGQSecured,
        /// <summary>
        /// The connection parameters have been confirmed on top of a secured link.
        /// </summary>
        NGQSecuredConnParams,
        NGQSecuredConnParamsBonded,
    };

    /// <summary>
    /// Events that cause the next gen Agent's state to transition.
    /// </summary>
    public enum NGQConnectionStateEvent
    {
        /// <summary>
        /// NGQInvalid is -1, so NGQConnectedEvent is 0.
        /// </summary>
        NGQInvalid = -1,
        NGQConnectedEvent,
        NGQNonSecureEvent,   // maps to API set event that corresponds to a Non-Secure Connection (no security)
        NGQBondedEvent,
        NGQSessionKeyEvent,
        NGQSessionConnectedEvent,
        NGQSecurityInfoEvent,  // exchanged the security info (public keys ...etc).
        NGQDisconnectedEvent,
        NGQAgentReadyEvent,
        NGQConnParamsConfirm,
        /// <summary>
        /// Raised when no NGQConnParamsConfirm arrives in time.
        /// </summary>
        NGQConnParamsRequestTimeout,
        NGQMobileOSBondConfirm,
        /// <summary>
        /// Raised when no NGQMobileOSBondConfirm arrives in time.
        /// </summary>
        NGQMobileOSBondConfirmTimeout
    };
}
