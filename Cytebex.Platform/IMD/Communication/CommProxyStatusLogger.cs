using Cytebex.Platform.Logging;
using DordaTec;

namespace Cytebex.Platform.IMD.Communication
{
    /// <summary>
    /// Maps each status reported by the Bluetooth comm proxy to its own log entry code; nothing
    /// else happens here, so callers still decide how to react to the status.
    /// </summary>
    public class CommProxyStatusLogger
    {
        /// <summary>
        /// Static and stateless, so it can be called from any callback thread; a status that has no
        /// case below is dropped without any log entry.
        /// </summary>
        public static void LogCommProxyStatus(CommProxyStatus commProxyStatus)
        {
            // Each case logs exactly one code and breaks, so adding a status means adding a case
            // with a new LogEnum value, otherwise it falls to the silent default.
            switch (commProxyStatus)
            {
                // This is the only status logged at Debug level; every other case logs at Info, so
                // it will not show where the log level filters out Debug.
                case CommProxyStatus.ERROR_GENERIC:
                    // generic error message, no unexpected exception messages are sent!
                    Log.Debug(LogEnum.B001);
                    break;

                case CommProxyStatus.ADVERTISING_TIMED_OUT:
                    // The connection was disconnected but the timeout finished
                    Log.Info(LogEnum.B002);
                    break;

                case CommProxyStatus.CONNECTION_ALREADY_EXISTS:
                    // connection already exists
                    Log.Info(LogEnum.B003);
                    break;

                case CommProxyStatus.CONNECTION_ESTABLISHED_SUCCESSFULLY:
                    // generic connection established successfully message
                    Log.Info(LogEnum.B004);
                    break;

                case CommProxyStatus.CONNECTION_ESTABLISHED_SUCCESSFULLY_SP:
                    // connection established with a secure profiler
                    Log.Info(LogEnum.B005);
                    break;

                case CommProxyStatus.CONNECTION_ESTABLISHMENT_CANCELED:
                    // the connection establishment process aborted, either by user or due to a connection status change
                    Log.Info(LogEnum.B006);
                    break;

                case CommProxyStatus.CONNECTION_ESTABLISHMENT_TIMEOUT:
                    // Connection attempt timed out
                    Log.Info(LogEnum.B007);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHED:
                    // no connection was established with the sensor (= sensor/transmitter disconnected)
                    Log.Info(LogEnum.B008);
                    break;

                // The misspelled member names (ESTABLISHRED, CONNETION) come from the proxy
                // library as they are and have to be matched as written.
                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_CONNETION_TIMEOUT:
                    // Connection attempt timed out
                    Log.Info(LogEnum.B009);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_LOCAL_DEVICE_LOW_ENERGY_ERROR:
                    // could not establish a connection with the sensor due to connection issue with local device
                    Log.Info(LogEnum.B010);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_LOCAL_DEVICE_NOT_ALLOWED:
                    // could not establish connection as local device is not allowed to scan
                    Log.Info(LogEnum.B011);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_REMOTE_DEVICE_BUSY:
                    // could not establish connection as remote side is busy
                    Log.Info(LogEnum.B012);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_REMOTE_DEVICE_TERMINATED_CONNECTION:
                    // could not establish connection as the remote device (sensor) has terminated the connection
                    Log.Info(LogEnum.B013);
                    break;

                case CommProxyStatus.CONNECTION_NOT_ESTABLISHRED_REMOTE_USER_TERMINATED_CONNECTION:
                    // could not establish connection as the remote user has terminated the connection
                    Log.Info(LogEnum.B014);
                    break;

                case CommProxyStatus.COULD_NOT_FIND_NOTIF_SUBS_DESCRIPTOR_NOTIFICATION:
                    // could not find the descriptor for subscribing to notification
                    Log.Info(LogEnum.B015);
                    break;

                case CommProxyStatus.COULD_NOT_FIND_NOTIF_SUBS_DESCRIPTOR_PROPERTY_DESCRIPTOR:
                    // could not find the descriptor for subscribing to property descriptor
                    Log.Info(LogEnum.B016);
                    break;

                // Both discovery statuses below are logged on every advertisement the proxy
                // reports, so they can produce many entries during one scan.
                case CommProxyStatus.DEVICE_ADRESS_ALREADY_DISCOVERD:
                    // device adress already discovered
                    Log.Info(LogEnum.B017);
                    break;

                case CommProxyStatus.DEVICE_ADRESS_NEW_DISCOVERD:
                    // new device (not MAC address) discovered, continue scanning for MAC address verification
                    Log.Info(LogEnum.B018);
                    break;

                case CommProxyStatus.OPERATION_NOT_ALLOWED:
                    // operation which is not allowed in the current state
                    Log.Info(LogEnum.B019);
                    break;

                case CommProxyStatus.READ_CHARACTERISTIC_FAILED1:
                    // characteristics read back failed
                    Log.Info(LogEnum.B020);
                    break;

                case CommProxyStatus.READ_CHARACTERISTIC_FAILED2:
                    // characteristics read failed, can indicate that client is out of range
                    Log.Info(LogEnum.B021);
                    break;

                case CommProxyStatus.READ_VALUE_HAS_WRONG_PARAMETERS:
                    // read back value has wrong parameters (length, or version)
                    Log.Info(LogEnum.B022);
                    break;

                case CommProxyStatus.REMOTE_DEVICE_BUSY:
                    // remote device busy
                    Log.Info(LogEnum.B023);
                    break;

                case CommProxyStatus.REMOTE_DEVICE_TERMINATED_CONNECTION:
                    // remote device terminated connection
                    Log.Info(LogEnum.B024);
                    break;

                case CommProxyStatus.REMOTE_USER_TERMINATED_CONNECTION:
                    // remote user terminated connection
                    Log.Info(LogEnum.B025);
                    break;

                case CommProxyStatus.SCANNING_FOR_DEVICES_FAILED:
                    // scanning for sensors failed
                    Log.Info(LogEnum.B026);
                    break;

                case CommProxyStatus.SENSOR_DATA_EMPTY:
                    // sensor data was requested but not avaialble yet
                    Log.Info(LogEnum.B027);
                    break;

                case CommProxyStatus.SENSOR_DATA_NOT_AVAIL:
                    // sensor data is not avaialbe (no data found)
                    Log.Info(LogEnum.B028);
                    break;

                case CommProxyStatus.UUID_NOT_FOUND_SERVICE:
                    // could not find specific BLE UUID for a service
                    Log.Info(LogEnum.B029);
                    break;

                case CommProxyStatus.UUID_NOT_FOUND_CHARACTERISITC:
                    // could not find specific BLE UUID for a characteristics
                    Log.Info(LogEnum.B030);
                    break;

                case CommProxyStatus.WRITE_CHARACTERISTIC_FAILED:
                    // writing data to sensors failed
                    Log.Info(LogEnum.B031);
                    break;

                case CommProxyStatus.IECG_POSITION_INFORMATION_RETRIEVAL_SUCCESS:
                    // retrieved iECG positioning information from device, it can start positioning
                    Log.Info(LogEnum.B032);
                    break;

                case CommProxyStatus.IECG_NORMAL_INITIALIZATION_OPTIONS_RETRIEVAL_SUCCESS:
                    // retrieved iECG positioning information from device but initialized option is set to normal, it can start signal view setting
                    Log.Info(LogEnum.B033);
                    break;

                // The case names and comments for the two positioning bit statuses read
                // differently, so check the proxy's meaning before changing either one.
                case CommProxyStatus.IECG_POSITION_BIT_ON_POSITION_STATUS_NOT_SET:
                    // bit for iECG positioning whether if it has finished or not is set to on so it can proceed to next stage, which is signal view setting
                    Log.Info(LogEnum.B034);
                    break;

                case CommProxyStatus.IECG_POSITION_INFORMATION_RETRIEVAL_FAIL:
                    // failed to retrieve iECG positioning information from device, it cannot proceed further and need retry
                    Log.Info(LogEnum.B035);
                    break;

                case CommProxyStatus.IECG_POSITION_BIT_OFF_POSITION_STATUS_NOT_SET:
                    // bit for iECG positioning whether if it has finished or not is set to off so it cannot proceed to next stage and need retry
                    Log.Info(LogEnum.B036);
                    break;

                case CommProxyStatus.IECG_RETRIEVED_MAX_TEST_SECONDS_SUCCESS:
                    // retrieved iECG maximum test duration which can be asked to user
                    Log.Info(LogEnum.B037);
                    break;

                case CommProxyStatus.IECG_RETRIEVED_MAX_TEST_SECONDS_FAIL:
                    // failed to retrieved iECG maximum test duration and cannot proceed further
                    Log.Info(LogEnum.B038);
                    break;

                case CommProxyStatus.IECG_RETRIEVED_TEST_STATUS_SUCCESS:
                    // retrieved iECG test status information (e.g. sample data), it means that sending information has shown up
                    Log.Info(LogEnum.B039);
                    break;

                case CommProxyStatus.IECG_RETRIEVED_TEST_STATUS_FAIL:
                    // failed to retrieve iECG test status information
                    Log.Info(LogEnum.B040);
                    break;

                case CommProxyStatus.IECG_END_OF_TEST_DETECTION_SUCCESS:
                    // detect end of test bit in status characteristic has been set as on, which means that test data is ready to be fetched out
                    Log.Info(LogEnum.B041);
                    break;

                case CommProxyStatus.IECG_END_OF_TEST_DETECTION_FAIL:
                    // test has been stopped but no data can be fetched out, it cannot proceed further and need retry
                    Log.Info(LogEnum.B042);
                    break;

                case CommProxyStatus.IECG_TEST_DESCRIPTOR_RETRIEVAL_SUCCESS:
                    // test descriptor for ECG has been retrieved successfully and data parser will use it
                    Log.Info(LogEnum.B043);
                    break;

                case CommProxyStatus.IECG_TEST_DESCRIPTOR_RETRIEVAL_FAIL:
                    // failed to retrieve test descriptor for ECG and cannot proceed further and need retry
                    Log.Info(LogEnum.B044);
                    break;

                case CommProxyStatus.IECG_TEST_DESCRIPTOR_TYPE_NOT_MATCH:
                    // retrieved test descriptor is not for ECG and cannot proceed further and need retry
                    Log.Info(LogEnum.B045);
                    break;

                case CommProxyStatus.IECG_RETRIEVED_CMS_METRIC_SUCCESS:
                    // retrieved CMS metric
                    Log.Info(LogEnum.B046);
                    break;

                case CommProxyStatus.IECG_TEST_RUNNING:
                    // iECG test is running
                    Log.Info(LogEnum.B047);
                    break;

                // The status name mentions reading a u32, but it is logged as a plain positioning
                // timeout entry.
                case CommProxyStatus.IMD_POSITIONING_TIMEOUT_READ_RO_U32:
                    // The connection was disconnected but positioning Timeout was hit
                    Log.Info(LogEnum.B048);
                    break;

                case CommProxyStatus.ERROR_NO_IPC_AVAILABLE:
                    // iECG service connection not available
                    Log.Info(LogEnum.B049);
                    break;

                // The comments for these two IPC codes do not match their names (NO_IPC_OPENED is
                // described as already open), so go by the proxy's meaning and not these notes.
                case CommProxyStatus.ERROR_NO_IPC_OPENED:
                    // iECG service connection is already openned
                    Log.Info(LogEnum.B050);
                    break;

                case CommProxyStatus.ERROR_NO_IPC_CLOSED:
                    // iECG service connection is not yet opened
                    Log.Info(LogEnum.B051);
                    break;

                case CommProxyStatus.ERROR_IPC_NO_LOCK:
                    // iECG service failed to lock the connection
                    Log.Info(LogEnum.B052);
                    break;

                case CommProxyStatus.ERROR_IPC_SERVICE_NOT_REGISTERED:
                    // failed to register iECG service
                    Log.Info(LogEnum.B053);
                    break;

                case CommProxyStatus.ERROR_INITIALIZATION_FAILED:
                    // failed to initialize iECG service
                    Log.Info(LogEnum.B054);
                    break;

                case CommProxyStatus.ERROR_IPC_NO_DATA:
                    // No data from iECG service
                    Log.Info(LogEnum.B055);
                    break;

                case CommProxyStatus.ERROR_IPC_DATA_NOT_CLOSED:
                    // The connection functionality is not closed
                    Log.Info(LogEnum.B056);
                    break;

                case CommProxyStatus.ERROR_IPC_NO_CONFIG:
                    // No configuration arrived
                    Log.Info(LogEnum.B057);
                    break;

                case CommProxyStatus.ERROR_UNCONFIG_TYPE:
                    // Current test type is not yet configured
                    Log.Info(LogEnum.B058);
                    break;

                case CommProxyStatus.ERROR_IPC_NO_TYPE:
                    // No test type is read from device
                    Log.Info(LogEnum.B059);
                    break;

                // The log codes are not in case order here: B061 and B062 come before B060, so
                // each status keeps its own fixed code whatever position its case has.
                case CommProxyStatus.IECG_DURATION_RESIDUAL:
                    // The positioning still remains the duration
                    Log.Info(LogEnum.B061);
                    break;

                case CommProxyStatus.IECG_DURATION_FINISH:
                    // The positioning finished
                    Log.Info(LogEnum.B062);
                    break;

                // Logged as B060, out of sequence with its neighbours; keep the code tied to this
                // status if cases are ever reordered.
                case CommProxyStatus.ERROR_RETRIEVE_NOTF_TYPE:
                    // The device transmitted an invalid notification
                    Log.Info(LogEnum.B060);
                    break;

                // Unlisted or future statuses end up here and leave no trace in the log.
                default: break;
            }
        }
    }
}
