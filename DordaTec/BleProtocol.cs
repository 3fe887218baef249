namespace DordaTec
{
    /// <summary>
    /// Byte values run from 0 in declaration order, ending with Comm_MaxCmdId at 23. Inserting a
    /// member shifts every later value.
    /// </summary>
    internal enum BleCommandId: byte
    {
        Comm_RetrieveLog = 0,
        Comm_SessionConnect,
        Comm_SetBleTest,
        Comm_DisconnectCmd,
        Comm_SetCentralRole,
        Comm_GetSecurityInfo,
        Comm_SwitchApp,
        Comm_DisableAteMode,
        Comm_FwUpgradeStart,
        Comm_FwHeaderPacketId,
        Cmd_FwDataPacketId,
        Cmd_FwUpgradeComplete,
        Cmd_FwLaunch,
        Cmd_FwUpgradeAborted,
        Comm_GetSetEpochTime,
        Comm_GetSetPublicKey,
        Comm_ConnectionParam,
        Comm_TxPower,
        Comm_SetAirplaneMode,
        Comm_MaxIdleTimeout,
        Comm_CreateBond,
        Comm_SetAuthorizationCode,
        Comm_SetDeviceUnderTestAdvCode,
        Comm_MaxCmdId        
    };

    // Events that comes from BLE daughter card
    internal enum BleCommandRespondEvent
    {
        /// <summary>
        /// Event codes have the high bit set. Comm_AppTypeUpdate and Comm_CredentialsAuthenticated
        /// take 0x82 and 0x83 implicitly.
        /// </summary>
        Comm_MessageMask = 0x80,
        Comm_PasskeyUpdate = 0x81,
        Comm_AppTypeUpdate,
        Comm_CredentialsAuthenticated,
        Comm_RssiUpdate = 0x86,
        Comm_Juno_Alert = 0x87,
        Comm_UpdateParameter = 0x89,
        Comm_LinkTerminated = 0x8d,
        Comm_BondStatus = 0x8e,
        Comm_UnknownEvent = 0xFF
    };

    public enum ControllerStateEvents
    {
        DownLoadStart_Event = 0,
        BlockHeaderSend_Event,
        BlockDataSend_Event,
        ReceiveCommandResp_Event,
        DownloadComplete_Event,
        Abort_Event,
        DownloadError_Event,
        Complete_Event,
        BufferAddr_Event
    }

    enum ControllerStates
    {
        /// <summary>
        /// With Invalid at -1, Idle_State is 0 and the rest count up from it.
        /// </summary>
        Invalid_Controller_State = -1,
        Idle_State,
        WaitDownLoadStartResp_State,
        WaitBlockHeaderResp_State,
        WaitBlockDataResp_State,
        Activating_State,
        Aborting_State
    }

    /// <summary>
    /// Command ids of the internal protocol as the NGQ reply handler names them; each is the
    /// BleCommandId of the request it answers. An id at or above BLECommIntInvalidOp is not a
    /// command, which the handler reads as a receive counter out of step.
    /// </summary>
    internal enum BleCommProtocolCmdId : byte
    {
        BLECommIntConnectionTypeReq = (byte)BleCommandId.Comm_SessionConnect,
        BLECommIntCommunicationRoleReq = (byte)BleCommandId.Comm_SetCentralRole,
        BLECommIntSecurityInformationReq = (byte)BleCommandId.Comm_GetSecurityInfo,
        BLECommIntInitiatePairingReq = (byte)BleCommandId.Comm_CreateBond,
        BLECommIntInvalidOp = (byte)BleCommandId.Comm_MaxCmdId
    };

    /// <summary>
    /// Status byte that follows the command id in a reply.
    /// </summary>
    internal enum BleCommProtocolStatus : byte
    {
        BLECommProtocolSuccess = 0x00
    };

    /// <summary>
    /// First byte of a message the phone sends to open a session; the agent answers it under the
    /// session connect id.
    /// </summary>
    internal enum IMDMessageType : byte
    {
        SessionInitialization = (byte)BleCommandId.Comm_SessionConnect
    };

    /// <summary>
    /// Who starts the bond. The phone's value is set by the platform service; only the agent's
    /// value is named.
    /// </summary>
    internal static class BondInitiator
    {
        internal const byte Agent = 0;
    }

    /// <summary>
    /// Bonding phase carried in the agent's identity reply (CredentialParser.phase). Phases below
    /// DimBondingKitToIlkIp send the bond credential under the relationship key.
    /// </summary>
    internal static class BondingPhaseId
    {
        internal const byte DimBondingKitToIlkIp = 2;
        internal const byte PutDimInterlockKit = 3;
    }

    /// <summary>
    /// Provisioning phase read from the same byte as BondingPhaseId.
    /// </summary>
    internal static class ProvisionPhase
    {
        internal const byte Phase2 = 2;
    }
}
