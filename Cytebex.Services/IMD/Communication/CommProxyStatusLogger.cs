/*
 * Turns a CommProxyStatus value into one fixed log entry. The static LogCommProxyStatus switches
 * on the status and writes the matching LogEnum member through the shared Log calls. Debug is
 * written at debug level, and every other listed status is written at info level, including the
 * error and failure statuses. The method keeps no state and returns nothing, so callers can pass
 * each status the proxy reports, in any order and as often as they like.
 */
using DordaTec;
using Cytebex.Services.Platform.Logging;

namespace Cytebex.Services.IMD.Communication
{
    /// <summary>
    /// Has only a static member, so no instance is needed and nothing is remembered between calls.
    /// </summary>
    public class CommProxyStatusLogger
    {

        /// <summary>
        /// There is no default branch. A status with no case here produces no log entry and raises
        /// no error; this includes any member later added to CommProxyStatus. Each case logs
        /// exactly once and then breaks, so one call writes at most one entry.
        /// </summary>
        public static void LogCommProxyStatus(CommProxyStatus commProxyStatus)
        {
            switch (commProxyStatus)
            {
                // This is the only status sent to Log.Debug; every later case uses Log.Info.
                case CommProxyStatus.Debug:
                    Log.Debug(LogEnum.ILRFBCommProxyDebug);
                    break;
                // Error is logged at info level, so the level alone does not set it apart from the
                // routine progress statuses that follow.
                case CommProxyStatus.Error:
                    Log.Info(LogEnum.ILRFBCommProxyError);
                    break;
                case CommProxyStatus.Packet:
                    Log.Info(LogEnum.ILRFBCommProxyPacket);
                    break;
                case CommProxyStatus.HostAlive:
                    Log.Info(LogEnum.ILRFBCommProxyHostAlive);
                    break;
                // HostAlive and HostDead each have their own entry, so a reader of the log can
                // tell the two host states apart.
                case CommProxyStatus.HostDead:
                    Log.Info(LogEnum.ILRFBCommProxyHostDead);
                    break;
                // SystemTimeout maps to the general timeout entry, not to the connection-lost
                // entry that SupervisionTimeout uses further down.
                case CommProxyStatus.SystemTimeout:
                    Log.Info(LogEnum.ILRFBCommProxyTimeout);
                    break;
                // The LogEnum name differs from the status name here. Insufficient authorization
                // is recorded under NotAuthenticated, so anyone searching the log must use that
                // name.
                case CommProxyStatus.InsufficientAuthorization:
                    Log.Info(LogEnum.ILRFBCommProxyNotAuthenticated);
                    break;
                case CommProxyStatus.NoData:
                    Log.Info(LogEnum.ILRFBCommProxyNoData);
                    break;
                // InvalidState is recorded as StateError. This is separate from
                // SendDataOnInvalidState below, which has its own entry.
                case CommProxyStatus.InvalidState:
                    Log.Info(LogEnum.ILRFBCommProxyStateError);
                    break;
                case CommProxyStatus.SessionStart:
                    Log.Info(LogEnum.ILRFBCommProxySessionStart);
                    break;
                case CommProxyStatus.ListenStart:
                    Log.Info(LogEnum.ILRFBCommProxyListenStart);
                    break;
                case CommProxyStatus.DiscoverStart:
                    Log.Info(LogEnum.ILRFBCommProxyDiscoverStart);
                    break;
                // SpecifiedDeviceFound is recorded under the shorter DeviceFound name.
                case CommProxyStatus.SpecifiedDeviceFound:
                    Log.Info(LogEnum.ILRFBCommProxyDeviceFound);
                    break;
                case CommProxyStatus.KeyCreated:
                    Log.Info(LogEnum.ILRFBCommProxyKeyCreated);
                    break;
                case CommProxyStatus.ConnectionStarted:
                    Log.Info(LogEnum.ILRFBCommProxyConnectionStarted);
                    break;
                case CommProxyStatus.DeviceConnected:
                    Log.Info(LogEnum.ILRFBCommProxyDeviceConnected);
                    break;
                // DeviceDisconnect maps to the past-tense DeviceDisconnected entry.
                case CommProxyStatus.DeviceDisconnect:
                    Log.Info(LogEnum.ILRFBCommProxyDeviceDisconnected);
                    break;
                case CommProxyStatus.ConnectionFailed:
                    Log.Info(LogEnum.ILRFBCommProxyConnectionFailed);
                    break;
                case CommProxyStatus.SecureSessionStarted:
                    Log.Info(LogEnum.ILRFBCommProxySecureSessionStarted);
                    break;
                case CommProxyStatus.SecureConnectionMade:
                    Log.Info(LogEnum.ILRFBCommProxySecureConnectionMade);
                    break;
                case CommProxyStatus.NetworkList:
                    Log.Info(LogEnum.ILRFBCommProxyNetworkList);
                    break;
                // A supervision timeout is recorded as ConnectionLost, so a log search for this
                // status must look for the connection-lost entry.
                case CommProxyStatus.SupervisionTimeout:
                    Log.Info(LogEnum.ILRFBCommProxyConnectionLost);
                    break;
                // PairingStart, PairingSuccess, PairingFlowFailure and PairingFailed each have a
                // distinct entry, so a flow failure and a plain pairing failure can be told apart
                // in the log.
                case CommProxyStatus.PairingStart:
                    Log.Info(LogEnum.ILRFBCommProxyPairingStart);
                    break;
                case CommProxyStatus.PairingSuccess:
                    Log.Info(LogEnum.ILRFBCommProxyPairingSuccess);
                    break;
                case CommProxyStatus.PairingFlowFailure:
                    Log.Info(LogEnum.ILRFBCommProxyPairingFlowFailure);
                    break;
                case CommProxyStatus.PairingFailed:
                    Log.Info(LogEnum.ILRFBCommProxyPairingFailed);
                    break;
                case CommProxyStatus.KeyExchangeComplete:
                    Log.Info(LogEnum.ILRFBCommProxyKeyExchangeComplete);
                    break;
                case CommProxyStatus.AppSessionStarted:
                    Log.Info(LogEnum.ILRFBCommProxyAppSessionStarted);
                    break;
                case CommProxyStatus.AppSessionEnded:
                    Log.Info(LogEnum.ILRFBCommProxyAppSessionEnded);
                    break;
                case CommProxyStatus.AppSessionFailed:
                    Log.Info(LogEnum.ILRFBCommProxyAppSessionFailed);
                    break;
                case CommProxyStatus.SessionLoggedOut:
                    Log.Info(LogEnum.ILRFBCommProxySessionLoggedOut);
                    break;
                case CommProxyStatus.NoConnectionToLost:
                    Log.Info(LogEnum.ILRFBCommProxyNoConnectionToLost);
                    break;
                case CommProxyStatus.SelectNetworkReply:
                    Log.Info(LogEnum.ILRFBCommProxySelectNetworkReply);
                    break;
                case CommProxyStatus.IgnoreTransLayerPacket:
                    Log.Info(LogEnum.ILRFBCommProxyIgnoreTransLayerPacket);
                    break;
                case CommProxyStatus.SendDataOnInvalidState:
                    Log.Info(LogEnum.ILRFBCommProxySendDataOnInvalidState);
                    break;
                // NotifyBondState and each of the bonded-pairing error statuses that follow map
                // one-to-one onto LogEnum members with matching names.
                case CommProxyStatus.NotifyBondState:
                    Log.Info(LogEnum.ILRFBCommProxyNotifyBondState);
                    break;
                case CommProxyStatus.BondedPairingModeInvalid:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingModeInvalid);
                    break;
                case CommProxyStatus.BondedPairingBondFileInvalid:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingBondFileInvalid);
                    break;
                case CommProxyStatus.BondedPairingIdConfigMismatch:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingIdConfigMismatch);
                    break;
                case CommProxyStatus.BondedPairingMissingBondFile:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingMissingBondFile);
                    break;
                case CommProxyStatus.BondedPairingIdMismatch:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingIdMismatch);
                    break;
                case CommProxyStatus.BondedPairingKeyNotFound:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingKeyNotFound);
                    break;
                case CommProxyStatus.BondedPairingInternalError:
                    Log.Info(LogEnum.ILRFBCommProxyBondedPairingInternalError);
                    break;
                // The simple-pairing and test-pairing statuses keep their own names in their
                // LogEnum entries, one entry per status.
                case CommProxyStatus.SimplePairingModeInvalid:
                    Log.Info(LogEnum.ILRFBCommProxySimplePairingModeInvalid);
                    break;
                case CommProxyStatus.SimplePairingNotSupported:
                    Log.Info(LogEnum.ILRFBCommProxySimplePairingNotSupported);
                    break;
                case CommProxyStatus.TestPairingModeInvalid:
                    Log.Info(LogEnum.ILRFBCommProxyTestPairingModeInvalid);
                    break;
                case CommProxyStatus.TestPairingPasskeyMissing:
                    Log.Info(LogEnum.ILRFBCommProxyTestPairingPasskeyMissing);
                    break;
                case CommProxyStatus.TestPairingInvalidPasskey:
                    Log.Info(LogEnum.ILRFBCommProxyTestPairingInvalidPasskey);
                    break;
                case CommProxyStatus.TestPairingAuthRequired:
                    Log.Info(LogEnum.ILRFBCommProxyTestPairingAuthRequired);
                    break;
                // Each discovery, write, read, notification and MTU failure status gets its own
                // entry rather than a shared failure entry.
                case CommProxyStatus.ServiceDiscoveryFailed:
                    Log.Info(LogEnum.ILRFBCommProxyServiceDiscoveryFailed);
                    break;
                case CommProxyStatus.CharacteristicDiscoveryFailed:
                    Log.Info(LogEnum.ILRFBCommProxyCharacteristicDiscoveryFailed);
                    break;
                case CommProxyStatus.DescriptorWriteFailed:
                    Log.Info(LogEnum.ILRFBCommProxyDescriptorWriteFailed);
                    break;
                case CommProxyStatus.CharacteristicWriteFailed:
                    Log.Info(LogEnum.ILRFBCommProxyCharacteristicWriteFailed);
                    break;
                case CommProxyStatus.CharacteristicReadFailed:
                    Log.Info(LogEnum.ILRFBCommProxyCharacteristicReadFailed);
                    break;
                case CommProxyStatus.NotificationEnableFailed:
                    Log.Info(LogEnum.ILRFBCommProxyNotificationEnableFailed);
                    break;
                case CommProxyStatus.MtuRequestFailed:
                    Log.Info(LogEnum.ILRFBCommProxyMtuRequestFailed);
                    break;
                // FailedToBond is recorded under the BondingFailed name.
                case CommProxyStatus.FailedToBond:
                    Log.Info(LogEnum.ILRFBCommProxyBondingFailed);
                    break;
                case CommProxyStatus.GattError:
                    Log.Info(LogEnum.ILRFBCommProxyGattError);
                    break;
                case CommProxyStatus.ConnectionPriorityFailed:
                    Log.Info(LogEnum.ILRFBCommProxyConnectionPriorityFailed);
                    break;
                // BlePowerOff is recorded as BluetoothDisabled. BluetoothEnabled and
                // BluetoothUnavailable below keep their own names, so powered-off and unavailable
                // produce different entries.
                case CommProxyStatus.BlePowerOff:
                    Log.Info(LogEnum.ILRFBCommProxyBluetoothDisabled);
                    break;
                case CommProxyStatus.BluetoothEnabled:
                    Log.Info(LogEnum.ILRFBCommProxyBluetoothEnabled);
                    break;
                case CommProxyStatus.BluetoothUnavailable:
                    Log.Info(LogEnum.ILRFBCommProxyBluetoothUnavailable);
                    break;
            }
        }
    }
}
