namespace DordaTec
{
    public static class Constants
    {
        // SearchAll value used for DIM (not really applicable for solaire)
        internal static string SearchAll = "ALL";

        // Timeout period during find device in msec
        internal static int FindDeviceTimeoutPeriod = 10000;

        // Timeout period during reading rssi in msec
        internal static int ReadRssiTimeoutPeriod = 5000;

        // Timeout period during write data in msec
        internal static int WriteDataTimeoutPeriodMin = 6000;
        /// <summary>
        /// The state machine's watchdog uses five times the write timeout, so this range sets its
        /// length.
        /// </summary>
        internal static int WriteDataTimeoutPeriodMax = 8000;

        // Maximum Ble packet size
        public static int MaxBlePacketSize = 20;

        // Manufacture data field length
        public static int ManufactureDataLength = 21;

        // DM device name
        public static string ICMDeviceName = "DM";

        // CM device name
        public static string NGQDeviceName = "CM";

        // Manufacturer strings
        public static string StBramenoManufactureName = "St. Brameno";
        public static string CytebexManufactureName = "Cytebex";

        // For wait writing action
        internal static bool DontWaitForResponse = false;
        internal static bool WaitForResponse = true;

        // For responding state check
        internal static bool CheckState = true;
        internal static bool DontCheckState = false;

        // Size of public key
        internal static int PUBLIC_KEY_SIZE = 64;

        // Size of authentication key
        internal static int AUTHENTICATION_KEY_SIZE = 16;

        // ATT MTU size
        internal static int MTU_HEADER = 3;

        // Default ATT MTU size
        internal static int ATT_MTU_DEFAULT = 23;

        // St.Brameno Company Id
        internal static int StBramenoCompanyId = 0x3C5;

        // Cytebex Company Id
        internal static int CytebexCompanyId = 0x3BB;

        // Size of product ID string
        internal static int MaxModelNumberDataSize = 5;

        // Size of seral number string
        internal static int MaxSerialNumberDataSize = 10;

        // Protocol frame header size
        public static int BleFrameHeaderSize = 4;

        // Maximum frame payload size
        public static int BleFrameMaxSize = 240;

        // Maximum fragement payload size
        public static int BleFrameMaxPayloadSize = BleFrameMaxSize - BleFrameHeaderSize;

        // Total length = length + sequence
        // 15 bits for length + 1 bit LSB for seqence, 4+ LSB bits are reserved
        public static int BleFramePayloadLengthOffset = 3; // Endian!!!

        // Packet payload size
        public static int TlmFrameMaxPayloadSize = 255;

        // Telemtry frame header = packet number + total number in this frame
        public static int TlmFrameHeaderSize = 2;

        // TLM frame suffix - CRC size
        public static int TLM_FRAME_CRC_SIZE = 2;

        // Telemtry maximum packet size
        public static int MAX_TLM_FRAME_SIZE = TlmFrameHeaderSize + TlmFrameMaxPayloadSize + TLM_FRAME_CRC_SIZE;

        // SL download activation encryption key size
        public static int ENCRYPTION_KEY_SIZE = 16;

        // RNP arguments for hmc
        internal static int MAX_RANDOM_NUM_LEN = 32;
        internal static int MAX_MESSAGE_LEN = 256;
        internal static int MIN_SIGNATURE_LEN = 70;

        /// <summary>
        /// Types of the advertising data structures the scan reads (Bluetooth assigned numbers).
        /// </summary>
        public enum AdvertisementDataType
        {
            Flags = 0x01,
            IncompleteListofServices = 0x02,
            ServiceDataUUID16 = 0x03,
            ServiceDataUUID128 = 0x07,
            TXPowerLevel = 0x0A,
            ServiceData = 0x16,
            ManufactureData = 0xFF
        }

        /// <summary>
        /// Only the low 4 bits of the protocol byte select the frame type. Values that differ only
        /// in the high nibble map the same way, and anything unmatched maps to Invalid.
        /// </summary>
        internal static TelemetryFrameType ToTelemetryFrameType(BleCommProtocol protocol)
        {
            int protocolNumber = ((byte)protocol) & 0xF;
            TelemetryFrameType type;

            if (protocolNumber == ((int)BleCommProtocol.ServiceApp & 0xF))
            {
                type = TelemetryFrameType.ServiceApp;
            }
            else if (protocolNumber == ((int)BleCommProtocol.DIM & 0xF))
            {
                type = TelemetryFrameType.DIM;
            }
            else
            {
                type = TelemetryFrameType.Invalid;
            }

            return type;
        }
    }
}
