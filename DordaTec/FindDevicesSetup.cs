/*
 * Collects the criteria for a device search (timeout, serial number, model number, identifier and
 * scan mode) in public writable fields, and formats them for tracing.
 */
using System;

namespace DordaTec
{
    public class FindDevicesSetup
    {
        public int Timeout;
        public string SerialNum;
        public string ModelNum;
        public string DeviceIdentifier;
        public ScanOptions ScanMode;
        public static int NO_TIMEOUT = 268435455; // (int.MaxVale/8) miliseconds , this is slighly more than ~ 74 Hrs

        /// <summary>
        /// Takes the serial number before the model number and the model number before the
        /// identifier; null strings are kept as they are and print as empty text in ToString.
        /// </summary>
        public FindDevicesSetup(int timeout, string serialNo, string modelNo, string identifier , ScanOptions mode )
        {
            this.Timeout = timeout;
            this.SerialNum = serialNo;
            this.DeviceIdentifier = identifier;
            this.ModelNum = modelNo;
            this.ScanMode = mode;
        }

        public override string ToString()
        {
            return String.Format("[FindDevicesSetup] " +
                "timeout(" + this.Timeout.ToString() + ") " +
                "Serial Number (" + this.SerialNum + ") " +
                "identifier (" + this.DeviceIdentifier + ") " +
                "Model Number (" + this.ModelNum + ") " +
                "ScanMode : (" + this.ScanMode.ToString() + ")");
        }
      
    }
}
