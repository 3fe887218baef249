/*
 * Recovers a BLE device's model and serial numbers, either from a 21-byte encrypted advertisement
 * or from strings given by a passive scan, and runs the bonding and passkey steps for it. Both
 * routes fill the inherited model and serial strings and their byte forms. The serial bytes later
 * form part of the key that decrypts the passkey frame. Connection events, incoming protocol
 * frames and bond completion go to the shared BleConnectionStateMachine instance. onBonded only
 * acts while the bondingInProgress flag that createBond sets is still up.
 */
using System;
using System.Text.RegularExpressions;
using System.Text; 

namespace DordaTec
{
    class DeviceEntryICM  : DeviceEntryInternal
	{
		/// <summary>
		/// Set from the advertised company ID; stays null when neither ID matches, and
		/// decodeSerialNumber then reads the length at index 6.
		/// </summary>
		String m_deviceManufacture;
		// constructor
		public DeviceEntryICM(string uuid, String name,byte[] data) : base(uuid,name)
		{
			// Any other length leaves the model and serial fields unset.
			if (data.Length != 21)
			{
				return;
			}

			byte[] encSerialModelNum = new byte[16];
			byte[] clearData = new byte[16];
			Array.Clear(clearData, 0, clearData.Length);
			int arrayCopyStartIndex = 3;

			// The company ID is little-endian: low byte in data[0], high byte in data[1]. Only
			// StBrameno starts the encrypted block at index 2; Cytebex and unknown IDs start at 3.
			if ((data[0] == (DordaTec.Constants.StBramenoCompanyId & 0xff)) &&
				(data[1] == ((DordaTec.Constants.StBramenoCompanyId >> 8) & 0xff)))
			{
				arrayCopyStartIndex = 2;
				m_deviceManufacture = Constants.StBramenoManufactureName;
			}
			else if ((data[0] == (DordaTec.Constants.CytebexCompanyId & 0xff)) && 
				(data[1] == ((DordaTec.Constants.CytebexCompanyId >> 8) & 0xff)))
			{
				arrayCopyStartIndex = 3;
				m_deviceManufacture = Constants.CytebexManufactureName;
			}
			Array.Copy(data, arrayCopyStartIndex, encSerialModelNum, 0, encSerialModelNum.Length);
			Array.Copy(data, 19, clearData, 0, 2); //Block Offset for encryption

			// The decrypted 16 bytes plus data[18] form a 17-byte buffer that both decoders index
			// into.
			byte[] m_Data = AES128Lib.AES_DecryptData(encSerialModelNum, clearData);
			byte[] dataBytes = new byte[17];
			Array.Copy(m_Data, 0, dataBytes, 0, 16);
			Array.Copy(data, 18, dataBytes, 16, 1);
			decodeModelNumber(dataBytes);
			decodeSerialNumber(dataBytes);

		}
		// constructor for scanning natieve icm devices
		public DeviceEntryICM(String uuid, String name, String serialNum, String modelNum) : base (uuid, name)
		{
			// Null or empty input returns before any field is set.
			if (serialNum == null || serialNum.Length == 0 || modelNum == null || modelNum.Length == 0)
			{
				return;
			}
			m_serialNumber = serialNum;
			m_modelNumber = modelNum;
			serialNumberData = new byte[m_serialNumber.Length];
			// Stores the serial reversed, the same raw byte order decodeSerialNumber keeps, so the
			// passkey key is built the same way on both paths.
			for (int i = 0; i < m_serialNumber.Length; i++) // reverse the order
			{
					serialNumberData[i] = (byte)m_serialNumber[m_serialNumber.Length - 1 - i];

			}
			modelNumberData = new byte[m_modelNumber.Length / 2 ];
			// Packs digit pairs from the end as BCD. "1805" gives {0x05, 0x18}; with odd length,
			// "123" gives {0x23} and the leading digit is dropped.
			for(int i=0, j = m_modelNumber.Length - 1; i < modelNumberData.Length && j-1 >= 0; i++, j-=2)
			{
				modelNumberData[i] = (byte)(((m_modelNumber[j-1]-'0') << 4)| (m_modelNumber[j] - '0'));
			}
			BLECommProxyTrace.TraceInfo("DeviceEntryICM constructor invoked -  - Passive Scan",TraceListener.SecurityEventType.Invalid);
			BLECommProxyTrace.TraceInfo("SerialData(" + Utilities.ByteArrayToHexString(serialNumberData) +
				"), ModelNumData(" + Utilities.ByteArrayToHexString(modelNumberData) + ")", TraceListener.SecurityEventType.Invalid);
			BLECommProxyTrace.TraceInfo("SerialData(" + m_serialNumber  + 
				"), ModelNumData(" + m_modelNumber + ")", TraceListener.SecurityEventType.Invalid);
		}

		internal override void decodeSerialNumber(byte[] data)
		{
			StringBuilder serialNumber = new StringBuilder();

			// The length byte is at index 6, or at 3 for Cytebex; the characters follow it.
			int arrayIndex = 6;
			if (string.Equals(m_deviceManufacture, Constants.CytebexManufactureName))
			{
				BLECommProxyTrace.TraceDebug("CytebexManufactureName", TraceListener.SecurityEventType.Invalid);
				arrayIndex = 3;
			}

			int sLen = data[arrayIndex];
			BLECommProxyTrace.TraceDebug("DeviceEntryICM DecodeSerialNumber: " + Utilities.ByteArrayToHexString(data), TraceListener.SecurityEventType.Invalid);
			BLECommProxyTrace.TraceDebug("size: " + sLen + " data.length: " + data.Length, TraceListener.SecurityEventType.Invalid);

			// A length of zero, or one above the limit, yields a marker string and leaves
			// serialNumberData unchanged.
			if (sLen <= 0 || sLen > Constants.MaxSerialNumberDataSize)
			{
				serialNumber.Append("INVALID_SERIAL_NUMBER");
			}
			else
			{
				serialNumberData = new byte[sLen];
				Array.Copy(data, arrayIndex + 1, serialNumberData, 0, sLen);

				// Bytes "1.23" give "32." and then "1", so "32.1", the same as a full reversal.
				if ((sLen >= 2) && (serialNumberData[1] == '.'))
				{

					string firstDigit = ((char)serialNumberData[0]).ToString();
					for (int i = 1; i <= sLen - 1; i++)
					{
						serialNumber.Append((char)serialNumberData[sLen - i]);
					}

					serialNumber.Append(firstDigit);
				}
				else
				{
					for (int i = 0; i <= sLen - 1; i++)
					{
						serialNumber.Append((char)serialNumberData[sLen - i - 1]);
					}
				}
			}
			m_serialNumber = serialNumber.ToString();

		}


		internal override void decodeModelNumber(byte[] data)
		{
			StringBuilder modelNumber = new StringBuilder();
			// data[0] holds the count of model bytes, which follow from index 1.
			int mLen = data[0];

			if (mLen <= 0 || mLen > Constants.MaxModelNumberDataSize)
			{
				modelNumber.Append("INVALID_MODEL_NUMBER");
			}
			else
			{
				modelNumberData = new byte[mLen];
				Array.Copy(data, 1, modelNumberData, 0, mLen);

				// Each byte prints as at least two decimal digits, last byte first: {5, 18} gives
				// "1805".
				for (int i = mLen - 1; i >= 0; i--) 
				{
					modelNumber.AppendFormat("{0:00}", modelNumberData[i]);
				}
			}
			m_modelNumber = modelNumber.ToString();
		}

		/// <summary>
		/// Repeats the constructor's decoding on an existing entry; if neither company ID matches,
		/// m_deviceManufacture keeps its earlier value.
		/// </summary>
		public override void decodeModelSerialNumbers(byte[] data)
		{
			if (data.Length != 21)
			{
				return;
			}

			byte[] encSerialModelNum = new byte[16];
			byte[] clearData = new byte[16];
			Array.Clear(clearData, 0, clearData.Length);

			int arrayCopyStartIndex = 3;

			if((data[0] == (DordaTec.Constants.StBramenoCompanyId & 0xff)) &&
				(data[1] == ((DordaTec.Constants.StBramenoCompanyId>>8) & 0xff)))
			{
				arrayCopyStartIndex=2;				
				m_deviceManufacture = Constants.StBramenoManufactureName;
			}
			else if((data[0] == (DordaTec.Constants.CytebexCompanyId & 0xff)) &&
				(data[1] == ((DordaTec.Constants.CytebexCompanyId>>8) & 0xff)))
			{
				arrayCopyStartIndex=3;
				m_deviceManufacture = Constants.CytebexManufactureName;
			}
			
			Array.Copy(data, arrayCopyStartIndex, encSerialModelNum, 0, encSerialModelNum.Length);
			Array.Copy(data, 19, clearData, 0, 2); //Block Offset for encryption

			byte[] m_Data = AES128Lib.AES_DecryptData(encSerialModelNum,clearData);
			byte[] dataBytes = new byte[17];
			Array.Copy(m_Data, 0, dataBytes, 0, 16);
			Array.Copy(data, 18, dataBytes, 16, 1);
			decodeModelNumber(dataBytes);
			decodeSerialNumber(dataBytes);


		}

		internal override void onConnParamsUpdate(UInt16 minInterval, UInt16 maxInterval, UInt16 connInterval, UInt16 latency, UInt16 supervisionTimeout)
		{
			base.onConnParamsUpdate(minInterval, maxInterval, connInterval, latency, supervisionTimeout);
		}

		internal override void onBleCommProtocolDataReceived(byte[] data, int len)
		{
			if (data == null || data.Length < 1)
			{
				return;
			}
			byte cmdId = data[0];

			// Dispatch on the command byte; the status checks read data[1], and 0x05 passes
			// everything from index 2 on.
			switch (cmdId)
			{
				case 0x05:
					{
						if (data.Length > 2)
						{
							byte[] payload = new byte[data.Length - 2];
							Array.Copy(data, 2, payload, 0, data.Length - 2);

							//security check v2, if v2 is supported then go for v2 check else jump to v1 interface
							BleConnectionStateMachine.Instance.securityInformation_checkin(payload);
						}
						break;
					}
				case 0x04:
					if (data.Length > 1 && data[1] == 0x00)
					{
						BleConnectionStateMachine.Instance.communicationRole_checkin();
					}
					break;
				case 0x14:
					{
						// A 0x14 frame from the device starts pairing only when this side is set
						// as bond initiator (0x01).
						if (DeviceManagerInternal.bondInitiator == 0x01)
						{
							Command cmd = DeviceManagerInternal.curCmdFactory.CreateInitiatePairingCmd();
							if (cmd != null)
								DeviceManagerInternal.executeCommand(cmd, false, false);
						}
						break;
					}
				case 0x15:
					{
						if (data.Length > 1 && data[1] == 0x00)
						{
							BleConnectionStateMachine.Instance.authorization_checkin();
						}
						break;
					}
				default:
					break;
			}
		}

		public override CommProxyStatus createBond(byte[] bondCredential, byte[] privateKey)
		{
			// A second call while a bond is pending is rejected without sending anything.
			if (bondingInProgress)
			{
				return CommProxyStatus.InvalidState;
			}
			if (privateKey != null)
			{
				// wrong API usage
				return CommProxyStatus.InvalidParam;
			}
			int bondCredentialLen = 0;
			// A credential of length 0 or 1 counts as absent and is not sent.
			if ((bondCredential != null) && ( (bondCredential.Length != 0) && (bondCredential.Length != 1)))
			{
				bondCredentialLen = bondCredential.Length;   
			}
			byte[] cmdFrame = null;
			bondingInProgress = true;
			// Frame layout: 0x14, bondInitiator, PlatformId as four little-endian bytes, then any
			// credential.
			cmdFrame = new byte[bondCredentialLen + 6];
			cmdFrame[0] = 0x14;
			cmdFrame[1] = DeviceManagerInternal.bondInitiator;
			cmdFrame[2] = (byte)(connectionSetup.PlatformId & 0xff);
			cmdFrame[3] = (byte)(connectionSetup.PlatformId >> 8 & 0xff);
			cmdFrame[4] = (byte)(connectionSetup.PlatformId >> 16 & 0xff);
			cmdFrame[5] = (byte)(connectionSetup.PlatformId >> 24 & 0xff);
			if ((bondCredential != null) && ((bondCredential.Length != 0) && (bondCredential.Length != 1)))
			{
				Array.Copy(bondCredential, 0, cmdFrame, 6, bondCredentialLen);
			}
			CommProxyStatus status =  DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm,cmdFrame,cmdFrame.Length,
				false, Channel.NonSecure, 
				true,
				false,  // no security 
				KeyType.NO_KEY);
			// On failure the flag is cleared so createBond can be retried; on success it stays set
			// until onBonded.
			if (status != CommProxyStatus.Success)
			{
				bondingInProgress = false;
			}
			return status;
		}

		

		/// <summary>
		/// Connection state changes go straight to the shared state machine.
		/// </summary>
		internal override void connected()
		{
			BleConnectionStateMachine.Instance.connected();
		}

		internal override void disconnected(CommProxyStatus status)
		{
			BleConnectionStateMachine.Instance.disconnected(status);
		}

		internal override void onSessionKeyReceived(byte[] cmdFrame)
		{
			// In ICM, we dont need this response
		}

		internal override void onBonded()
		{
			// Ignores bond events that no createBond call started.
			if (!bondingInProgress)
			{
				return;
			}
			BleConnectionStateMachine.Instance.authentication_checkin();
			bondingInProgress = false;
			passKey = null;
		}

		internal override void onPasskeyDataReceived(byte[] bleFrame)
		{
			if (bleFrame == null || bleFrame.Length < 16)
			{
				return;
			}
			// Key: seed[0], seed[1], the serial bytes, then padding. Each pad byte equals the
			// count of bytes left: a 10-byte serial ends at index 12, so key[12..15] = 4. The
			// serial must be at most 14 bytes to fit.
			byte[] key = new byte[16];
			byte[] encByteData = new byte[16];
			key[0] = seed[0];
			key[1] = seed[1];
			for (int i = 0; i < serialNumberData.Length; i++)
			{
				key[2 + i] = serialNumberData[i];
			}
			byte index = (byte)(2 + serialNumberData.Length);
			byte pad = (byte)(16 - index);
			while (index < 16)
			{
				key[index++] = pad;
			}
			// Only the first 16 bytes of the frame are decrypted.
			for (int i = 0; i < 16; i++)
			{
				encByteData[i] = bleFrame[i];
			}
			byte[] dataBytes = AES128Lib.AES_DecryptData(encByteData, key);

			passKeyBytes = new byte[8];
			Array.Copy(dataBytes, passKeyBytes, 8);
			string data = System.Text.Encoding.UTF8.GetString(passKeyBytes);
			// Reads the first 8 decrypted bytes as UTF-8 and keeps only digits, so "12 34 56"
			// becomes "123456".
			passKey = Regex.Replace(data, "[^\\d]", "");
		}
	}
}
