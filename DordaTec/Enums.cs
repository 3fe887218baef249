using System;

namespace DordaTec
{
    /// <summary>
    /// Implicit values run between the explicit anchors 12, 16, 36, 47, 54, 80 and 96. Adding a
    /// member inside a run shifts the rest of that run and can reach an anchor's value, and C#
    /// accepts such duplicates without error. 11, 15, 35, 46 and 51 to 53 are unassigned.
    /// </summary>
    public enum CommProxyStatus
    {
        Success = 0,                // generic result return code
        Unknown,                    // unknown error
        BlePowerOff,                // BLE module is off
        BleSystemError,             // error on BLE module, e.g. auth command cannot process, etc
        SystemTimeout,              // agent internal system timeout, e.g. wait for notification, connection, auth result etc
        InvalidState,               // state is invalid, push/read attr when session is not active, scan when proxy is in connected state.
        InvalidObject,              // Using an invalid object, e.g. pass in null instead of a valid object
        InvalidParam,               // invalid return Status parameter, negative buff address, etc
        NotSupported,               // random BLE cmd is not supported in BWGv3/DHv2 platform
        NoAttributeName,                   // Session attribute name does not exist or not added with AddSessionAttributeName
        UserAbort,                  // user abort commands request from a user
        SupervisionTimeout = 12,            // BLE connection is lost due to supervision timeout
        ReConnectTimeout,           // Wait re-connection timeout
        SpecifiedDeviceFound,  // Found a think-line-con match with a specific MAC address
        InsufficientEncryption = 16,      // BLE requires encryption prior to sending session expired command response
        BLEProtocolError,           // Protocol error received from controller
        DeviceDisconnect,            // device disconncets
        BondingInProgress,  // bonding is in progress, cannot connect to a new device.          
        IncompatibleVersion,    // incompatible versions between proxy and firmware                   
        InsufficientAuthorization,    // Access to requested controller feature denied due to insufficient authorization
        NotBondable,                // central device is not at bondable state. this will always be false after FW pre-Omega.            
        ReachMaxIdleTimeout,        // BLE link has reached the max idle timeout threshold                          
        BondableModeTimeout,        // device not bondable due to experiation of bondable mode timer                
        NewSessionRequest,          // request for "new session" outside of auth/bond flow				
        ReachMaxAuthenticationRetry, // Authentication attempts reached the max threshold                          
        PairingCancelled,                    // device cancelled bonding					
        WriteDataInProgress,        // proxy has an on going command data tx prohibit sending comamnds				
        BleAppSwitchOrUpdate,       // target BLE FW is in progess of app switch or fw upgrade				
        BleAppUpdateError,              // cannot update FW				
        FailedToBond,               // BLE daughter card failed to establish bond				
        NoMemory,			        // not enough memory to process request				
        InvalidAuthenticationKey,   // BLE daughter card reports invalid auth key				
        SystemBusy,                 // System is busy				
        /// <summary>
        /// From here JNIError is 37, counting up to BleAgentInternalError at 45.
        /// </summary>
        DownloadError = 36,              // Error downloading				
        JNIError,                   // JNI error (cxd_ng PC Comm Library INTERNAL STATUS CODE)				
        FileNotFound,               // Cannot find OTA package file specified				
        InvalidFirmwareAppMode,                     // invalid application type downloaded				
        InvalidBondCredentials,     // BLE daughter card reports the format of the bond credentials are incorrect.				
        PKIKeyNotConfigured,             // BLE daughter card doesn't have PKI key. may need to load PKI key				
        EpochTimeNotConfigured,               // BLE daughter card doesn't have epoch time. may need to set epoch time				
        ExpiredCredentials,         // BLE deauthorized due to expired credentials				
        InvalidDataCredentials,     // BLE deauthorized due to invalid credentials				
        BleAgentInternalError,     // Agent is at an invalid or unexpected state				
        LocationPermissionRequired = 47,// Momentary lack of permission for location access within Android				
        LocationServicesDisabled, // Android specific case where location services disabled on the device.				
        DHKeyCheckFailed, // FOR INTERNAL USE - Failure in step 3 of the SC protocol.				
        DataCRCCheckFailed, // FOR INTERNAL USE - CRC check on the assembled buffer fails.	
        BluetoothScanPermissionRequired = 54, // Momentary lack of BLUETOOTH_SCAN permission on Android 12+	
        BluetoothConnectPermissionRequired, // Momentary lack of BLUETOOTH_CONNECT permission on Android 12+  
        /// <summary>
        /// All NGQCyber codes are explicit, and 90 to 95 are unused. SecurityEventType has similar
        /// names with different numbers, so casting between the two enums does not map them.
        /// </summary>
        NGQCyber_InsufficientAuthorization = 80,  // Reserve 80~109 for NGQ Cyber Calculate Security Bytes Application layer status
        NGQCyber_RelationshipExpired = 81, 
        NGQCyber_InvalidCredential = 82, 
        NGQCyber_TTLExpired = 83,
        NGQCyber_InvalidRole = 84, 
        NGQCyber_InvalidIdentity = 85, 
        NGQCyber_InvalidState = 86, 
        NGQCyber_InvalidParameter = 87, 
        NGQCyber_MaxIdleTimeout = 88, 
        NGQCyber_DataNotConfigured = 89, 
        NGQCyber_MissingBondCredential = 96, 
        NGQCyber_StaleBond = 97,
        NGQCyber_JunoAbort = 98,
        /// <summary>
        /// From 110: link and pairing events that the app's status log names, each with its own
        /// explicit value.
        /// </summary>
        Debug = 110,
        Error = 111,
        Packet = 112,
        HostAlive = 113,
        HostDead = 114,
        NoData = 115,
        SessionStart = 116,
        ListenStart = 117,
        DiscoverStart = 118,
        KeyCreated = 119,
        ConnectionStarted = 120,
        DeviceConnected = 121,
        ConnectionFailed = 122,
        SecureSessionStarted = 123,
        SecureConnectionMade = 124,
        NetworkList = 125,
        PairingStart = 126,
        PairingSuccess = 127,
        PairingFlowFailure = 128,
        PairingFailed = 129,
        KeyExchangeComplete = 130,
        AppSessionStarted = 131,
        AppSessionEnded = 132,
        AppSessionFailed = 133,
        SessionLoggedOut = 134,
        NoConnectionToLost = 135,
        SelectNetworkReply = 136,
        IgnoreTransLayerPacket = 137,
        SendDataOnInvalidState = 138,
        NotifyBondState = 139,
        BondedPairingModeInvalid = 140,
        BondedPairingBondFileInvalid = 141,
        BondedPairingIdConfigMismatch = 142,
        BondedPairingMissingBondFile = 143,
        BondedPairingIdMismatch = 144,
        BondedPairingKeyNotFound = 145,
        BondedPairingInternalError = 146,
        SimplePairingModeInvalid = 147,
        SimplePairingNotSupported = 148,
        TestPairingModeInvalid = 149,
        TestPairingPasskeyMissing = 150,
        TestPairingInvalidPasskey = 151,
        TestPairingAuthRequired = 152,
        ServiceDiscoveryFailed = 153,
        CharacteristicDiscoveryFailed = 154,
        DescriptorWriteFailed = 155,
        CharacteristicWriteFailed = 156,
        CharacteristicReadFailed = 157,
        NotificationEnableFailed = 158,
        MtuRequestFailed = 159,
        GattError = 160,
        ConnectionPriorityFailed = 161,
        BluetoothEnabled = 162,
        BluetoothUnavailable = 163,
    }

    /// <summary>
    /// With Invalid at -1, Disconnected is 0.
    /// </summary>
    public enum ConnectionState
    {
        Invalid = -1,
        Disconnected,
        Connected,
        Role,
        NonSecured,
        Authenticated,
        Authorized,
        ConnParamsAuthorized
    }

    public enum ConnectionStateEvent
    {
        BleConnected = 0,
        BleCommunicationRole,
        BleNonSecure,
        BleAuthentication,
        BleAuthorization,
        BleDisconnected,
        BleDeviceInfo,
        BleConnParamsUpdate,
        BleConnParamsConfirm,
        BleConnParamsRequestTimeout
    }
    
    public enum DataTransferStatus
    {
        /// <summary>
        /// Complete marks a message in a single packet. Start, Continue and End mark the pieces of
        /// a longer one.
        /// </summary>
        Complete = 0x00, // the data is complete in one packet
        Start = 0x01,
        Continue = 0x02,
        End = 0x03,
        Aborted = 0x04
    }

    /// <summary>
    /// Byte-backed, so a category fits one byte.
    /// </summary>
    public enum BondCategoryType : byte
    {
        Unknown = 0, // Bonding failed to Negotiate
        ClinicianProgrammer = 0x01, // CP
        PatientController = 0x02,  // PC     
        KeyfobBond = 0x03
    }

    public enum BleApplicationType
    {
        Unknown = 0,
        Agent,
        DFU
    }

    // Communication Library Protocol Type enum
    public enum BleCommProtocol : byte
    {
        /// <summary>
        /// Byte-backed with non-contiguous values. Unknown is 0xFF, apart from the rest.
        /// </summary>
        Ackd = 0x04,
        Test = 0x05,
        InternalComm = 0x06,
        ClinicalApp = 0x07,
        FirmwareDownload = 0x09,
        ServiceApp = 0x11,
        DIM = 0x12,
        RtStreaming = 0x13,
        Unknown = 0xFF
    }

    /// <summary>
    /// Byte-backed, so a channel fits one byte.
    /// </summary>
    public enum Channel : byte
    {
        NonSecure = 0,
        Secure = 1
    }
}
