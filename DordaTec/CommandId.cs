using System;

// This file contains the command ids between Proxy and Agent layers

namespace DordaTec
{
    /// <summary>
    /// Values are explicit, so reordering members does not change the numbers passed between Proxy
    /// and Agent.
    /// </summary>
    public enum CommandId
    {
        SetSessionAttribute = 0, // session level setting such as session username, init vector etc
        GetSessionAttribute = 1, // session level setting such as session username, init vector etc
        StartSession = 2, // Including handles MFI connection if MFI Type or once ready for BLE scanning for BLE type
        EndSession = 3, // MFI/BLE disconnect, conclude session 
        FindDevices = 4, // Scanning for nearby hemo devices
        StopFindDevices = 5, // stopping scanning
        Connect = 6, // Request connection to a specific hemo device with MAC address
        Disconnect = 7, // initiate BLE disconnect
        WriteData = 8, // send data
        UpdateFwApp = 9, // update firmware in othe device under test
        ReadRSSI = 10, // READ RSSI
        BreakTelemetry = 11,
        MendTelemetry = 12,
        InitiatePairing = 13,
        CheckLocalBondExists = 14,
    }

    // hemo central-device connection state
    public enum DeviceConnectionState
    {
       /// <summary>
       /// With InvalidConection at -1, SecureConnected is 0 and later states count up from it.
       /// </summary>
       InvalidConection = -1,
       SecureConnected,
       NonSecureConnected,
       Connecting,
       Reconnecting,
       Disconnecting,
       Disconnected
    }
}
