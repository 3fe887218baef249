/*
 * Represents one BLE device of this family, turning connection setup records, bond requests,
 * received protocol frames and advertising data into key material, outgoing command frames and
 * calls on NGQConnectionStateMachine. A bond normally runs setConnectionSetup, then createBond,
 * which derives the relationship key through calculateRelationshipKey and sends an
 * initiate-pairing frame; the device's reply to that frame, handled in
 * onBleCommProtocolDataReceived, may queue the pairing command. m_relationshipKey,
 * m_relationshipState and bondingInProgress are shared across these steps, and a valid
 * relationship lets createBond proceed without a credential or private key. Link events, session
 * keys and connection-parameter updates go to the state machine, while agent-mode and alert
 * updates go to the delegate.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace DordaTec
{
    #region DeviceEntryNGQ extends DeviceEntryInternal

    /// <summary>
    /// Device entry whose connection events are handed to NGQConnectionStateMachine and whose
    /// relationship key is derived here from an ECDH exchange on secp256r1.
    /// </summary>
    class DeviceEntryNGQ : DeviceEntryICM
    {
        #region constructors

        /// <summary>
        /// Builds the entry from raw data; all decoding is left to the base constructor.
        /// </summary>
        public DeviceEntryNGQ(string uuid, string name, byte[] data) : base(uuid, name, data)
        { }

        /// <summary>
        /// Used for entries created from a passive scan; the DIM version stays "UNKNOWN" until
        /// decodeSerialNumber finds a version block.
        /// </summary>
        public DeviceEntryNGQ(string uuid, string name, string serialNum, string modelNum)
            : base(uuid, name, serialNum, modelNum)
        {
            m_dimVersion = "UNKNOWN";
            BLECommProxyTrace.TraceInfo("DeviceEntryNGQ constructor invoked - Passive Scan", TraceListener.SecurityEventType.Invalid);
        }

        #endregion constructors


        /// <summary>
        /// Stores a new NGQConnectionSetup built from cs and checks its identity record type: a
        /// credential record starts a bond and is refused with InvalidState while one is already
        /// running, a relationship record copies its key into m_relationshipKey, and Invalid or
        /// other types return InvalidParam or NotSupported. A cs that is not an NGQConnectionSetup
        /// makes the cast throw, which clears connectionSetup and returns InvalidParam.
        /// </summary>
        internal override CommProxyStatus setConnectionSetup(ConnectionSetup cs)
        {
            CommProxyStatus status = CommProxyStatus.Success;
            try
            {
                connectionSetup = new NGQConnectionSetup((NGQConnectionSetup)cs);
                switch (((NGQConnectionSetup)connectionSetup).IdentityRecordType)
                {
                    case NGQConnectionSetup.IdRecordType.Invalid:
                        status = CommProxyStatus.InvalidParam;
                        break;
                    case NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Credential:
                        // createBond clears bondingInProgress on failure, so a failed attempt does
                        // not block the next credential record.
                        if (bondingInProgress)
                        {
                            status = CommProxyStatus.InvalidState;
                        }
                        else
                        {
                            bondingInProgress = true;
                        }
                        break;
                    case NGQConnectionSetup.IdRecordType.SignedIdentityRecord_Relationship:
                        // Copies exactly ENCRYPTION_KEY_SIZE bytes; a shorter RelationshipKey
                        // throws and ends in the catch below.
                        Array.Copy(((NGQConnectionSetup)cs).RelationshipKey, 0, m_relationshipKey, 0, Constants.ENCRYPTION_KEY_SIZE);
                        break;
                    default:
                        status = CommProxyStatus.NotSupported;
                        break;
                }
            }
            catch (Exception xcp)
            {
                connectionSetup = null;
                status = CommProxyStatus.InvalidParam;
                BLECommProxyTrace.TraceError(xcp.Message + "\n" + xcp.StackTrace, TraceListener.SecurityEventType.Invalid);
            }
            return status;
        }

        #region onConnectionStateImpl

        internal override void connected()
        {
            NGQConnectionStateMachine.connected();
        }

        internal override void disconnected(CommProxyStatus status)
        {
            NGQConnectionStateMachine.disconnected(status);
        }

        /// <summary>
        /// Once the link is bonded the state machine moves on to authentication.
        /// </summary>
        internal override void onBonded()
        {
            NGQConnectionStateMachine.authentication_checkin();
        }

        #endregion onConnectionStateImpl

        /// <summary>
        /// Derives m_relationshipKey from privateKey and CredentialParser.publicKey. A null key is
        /// accepted only when a valid relationship already exists, in which case the stored key is
        /// kept unchanged. Any exception, or a digest too short for the key, returns
        /// InvalidBondCredentials.
        /// </summary>
        internal CommProxyStatus calculateRelationshipKey(byte[] privateKey)
        {
            if (privateKey == null)
            {
                // The MitM private key is not required 
                // if the relationship is already established
                if (m_relationshipState == RelationshipStateType.ValidRelationship)
                {
                    return CommProxyStatus.Success;
                }

                BLECommProxyTrace.TraceError("Error missing private key" + m_relationshipState.ToString(), TraceListener.SecurityEventType.Invalid);
                return CommProxyStatus.InvalidParam;
            }

            try
            {
                byte[] sharedKey = null;

                // Step 1: Calculate ECDH shared key
                X9ECParameters ecP = SecNamedCurves.GetByName("secp256r1");
                ECDomainParameters ecSpec = new ECDomainParameters(ecP.Curve, ecP.G, ecP.N, ecP.H, ecP.GetSeed());

                byte[] privKeyBuf;
                // BouncyCastle's BigInteger(byte[]) reads big-endian two's complement, so a key
                // whose top bit is set gets a leading zero byte to stay positive; for example 32
                // bytes starting 0x9A become 33 bytes starting 0x00 0x9A.
                if (privateKey[0] > 127)
                {
                    privKeyBuf = new byte[privateKey.Length + 1];
                    privateKey.CopyTo(privKeyBuf, 1); 
                    privKeyBuf[0] = 0;
                }
                else
                    privKeyBuf = privateKey;

                ECPrivateKeyParameters privKey = new ECPrivateKeyParameters (new BigInteger(privKeyBuf), ecSpec);
                // The 04 prefix marks an uncompressed SEC1 point, so publicKey is taken as the
                // bare X and Y coordinates; spaces from the hex formatter are stripped before
                // decoding.
                String pubKeyStr = "04" + Utilities.ByteArrayToHexString(CredentialParser.publicKey).Replace(" ", "");
                ECPublicKeyParameters pubKey = new ECPublicKeyParameters(ecP.Curve.DecodePoint(Hex.Decode(pubKeyStr)), ecSpec);

                IBasicAgreement ecAgreement = AgreementUtilities.GetBasicAgreement("ECDH");
                ecAgreement.Init(privKey);
                // ToByteArray gives the minimal signed form of the shared secret, which can be 33
                // bytes with a leading zero, or fewer than 32 when its high bytes are zero.
                sharedKey = ecAgreement.CalculateAgreement(pubKey).ToByteArray();

                // These two indexes right-align the secret in a 32-byte field: 33 bytes gives
                // startIdx 1 and offsetIdx 0, dropping the sign byte; 31 bytes gives startIdx 0
                // and offsetIdx 1, leaving one leading zero.
                int offsetIdx = sharedKey.Length < 32 ? 32 - sharedKey.Length : 0;
                int startIdx  = sharedKey.Length < 32 ? 0 : sharedKey.Length - 32;

                // Step 2: Calculate the Relationship Key from ECDH shared key
                if (CredentialParser.phase == BondingPhaseId.PutDimInterlockKit)        // v2.7.2 KIT BONDING
                {
                    // Zeroing byte 0 first covers the case where offsetIdx is 1, since the copy
                    // then starts at index 1 and byte 0 would otherwise keep an earlier key's
                    // value.
                    m_relationshipKey[0] = 0;
                    Array.Copy(sharedKey, startIdx, m_relationshipKey, offsetIdx, Constants.ENCRYPTION_KEY_SIZE);
                }
                else                                                                   // v2.7.3 IP44 BONDING, IPX4 or IP67 using SHA256
                {
                    Sha256Digest shaDigest = new Sha256Digest();
                    // Layout of toHash: bytes 0 to 3 hold the button ID field, of which only byte
                    // 0 is set, bytes 4 to 35 hold the 32-byte shared secret right-aligned, and
                    // the random number follows from byte 36.
                    int size = 36 + CredentialParser.randomNumLen;     // ButtonID + shared key + random number
                    byte[] toHash = Enumerable.Repeat((byte) 0, size).ToArray();
                    toHash[0] = 0x10;    // ButtonID is 16

                    // Copies at most 32 bytes because startIdx drops any extra leading byte; when
                    // the secret is short, offsetIdx leaves zero padding before it.
                    Array.Copy(sharedKey, startIdx, toHash, offsetIdx + 4, sharedKey.Length - startIdx);
                    Array.Copy(CredentialParser.randomNum, 0, toHash, 36, CredentialParser.randomNumLen);
                    shaDigest.BlockUpdate(toHash, 0, toHash.Length);

                    // The key is the first ENCRYPTION_KEY_SIZE bytes of the SHA-256 digest, so a
                    // digest shorter than that cannot supply it and the bond is refused.
                    size = shaDigest.GetDigestSize();
                    byte[] sharedKeyHash = new byte[size];
                    shaDigest.DoFinal(sharedKeyHash, 0);
                    if (size < Constants.ENCRYPTION_KEY_SIZE)
                    {
                        BLECommProxyTrace.TraceError("Error computing Hash with length " + size.ToString(), TraceListener.SecurityEventType.Invalid);
                        return CommProxyStatus.InvalidBondCredentials;
                    }
                    Array.Copy(sharedKeyHash, 0, m_relationshipKey, 0, Constants.ENCRYPTION_KEY_SIZE);
                }

                return CommProxyStatus.Success;
            }
            catch (Exception xcp)
            {
                BLECommProxyTrace.TraceError(xcp.Message + " " + xcp.StackTrace, TraceListener.SecurityEventType.Invalid);
                return CommProxyStatus.InvalidBondCredentials;
            }
        }


        /// <summary>
        /// Unless a relationship is already valid, both inputs must be non-empty. On success the
        /// frame is handed to bleCommProtocol; any non-success result clears bondingInProgress.
        /// </summary>
        public override CommProxyStatus createBond(byte[] bondCredential, byte[] privateKey)
        {
            CommProxyStatus status = CommProxyStatus.Unknown;

            // Check the BondCredential length and if we receive it when 
            // the Device has valid Relationship we should discard it
            if (m_relationshipState != RelationshipStateType.ValidRelationship)
            {
                if (bondCredential == null || bondCredential.Length == 0 || 
                    privateKey == null || privateKey.Length == 0)
                {
                    return CommProxyStatus.InvalidParam;
                }
            }

            // Step 1: Calculate Relationship Key
            status = calculateRelationshipKey(privateKey);
            if (status == CommProxyStatus.Success)
            {
                // Step 2: Send the Calculate Key to the Device so it computes it after it 
                // receives the initPairing (i.e. bondinitiator) which will trigger the device to activate the key
                int cmdFrameSize = 1 + 1;
                // Frame layout: byte 0 is the command id, byte 1 the bond initiator value and the
                // credential follows from byte 2, so the 256-byte buffer holds up to 254
                // credential bytes; only cmdFrameSize bytes are sent.
                byte[] cmdFrame = new byte[256];  // command + bondinitiator data
                cmdFrame[0] = (byte)BleCommProtocolCmdId.BLECommIntInitiatePairingReq;
                cmdFrame[1] = DeviceManagerInternal.bondInitiator;
                // With a valid relationship the credential may be null, and the frame then carries
                // only the two header bytes.
                if (bondCredential != null)
                {
                    cmdFrameSize += bondCredential.Length;
                    Array.Copy(bondCredential, 0, cmdFrame, 2, bondCredential.Length);
                }

                // for existing products, use legacy Relationship Key for secure comm
                // for Kit bonding,       use new (final) Relationship Key for secure comm
                if (CredentialParser.phase < BondingPhaseId.DimBondingKitToIlkIp)
                {
                    // Phases before DimBondingKitToIlkIp send with the relationship key; later
                    // phases pass false for the preceding flag and KeyType.NO_KEY.
                    status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, cmdFrame, cmdFrameSize,
                                                                   false, Channel.NonSecure, true, true, KeyType.RELATIONSHIP_KEY);
                }
                else
                {
                    status = DeviceManagerInternal.bleCommProtocol(BleCommProtocol.InternalComm, cmdFrame, cmdFrameSize,
                                                                   false, Channel.NonSecure, true, false, KeyType.NO_KEY);
                }
            }

            if (status != CommProxyStatus.Success)
            {
                // Clearing the flag lets setConnectionSetup accept a new credential record after a
                // failed attempt.
                bondingInProgress = false;
            }
            return status;
        }


        #region bleCommProtocol; Reply Data Handled by Derived Classes

        /// <summary>
        /// The passkey is every byte before the first zero, or the whole frame if there is none;
        /// for example "123456" followed by a zero gives a six-character passKey, and both
        /// passKeyBytes and the ASCII string are kept.
        /// </summary>
        internal override void onPasskeyDataReceived(byte[] bleFrame)
        {
            // ASCII character string with ( 6 - 8 )
            int passKeySize = 0;
            for (passKeySize = 0; passKeySize < bleFrame.Length; passKeySize++)
            {
                if (bleFrame[passKeySize] == 0) break;
            }

            passKeyBytes = new byte[passKeySize];
            Array.Copy(bleFrame, passKeyBytes, passKeySize);
                
            string pk = Encoding.ASCII.GetString(passKeyBytes, 0, passKeySize);
            passKey = pk;
        }

        /// <summary>
        /// A frame of any length other than ENCRYPTION_KEY_SIZE is dropped without a trace; an
        /// accepted key is copied into a new array before the state machine sees it.
        /// </summary>
        internal override void onSessionKeyReceived(byte[] cmdFrame)
        {
            if (cmdFrame.Length == Constants.ENCRYPTION_KEY_SIZE)
            {
                m_sessionKey = new byte[Constants.ENCRYPTION_KEY_SIZE];
                Array.Copy(cmdFrame, m_sessionKey, Constants.ENCRYPTION_KEY_SIZE);
                NGQConnectionStateMachine.sessionkey_checkin(m_sessionKey);

                BLECommProxyTrace.TraceDebug(String.Format("key received, length({0})", m_sessionKey.Length), TraceListener.SecurityEventType.SessionKey);
            }
        }

        #endregion bleCommProtocol

        /// <summary>
        /// Reads the serial number from manufacturing data where byte 6 holds a version flag in bit
        /// 7 and the serial length in bits 0 to 6, with the serial starting at byte 7. Both results
        /// are reset first, so rejected input leaves "INVALID_SERIAL_NUMBER" and "UNKNOWN". When
        /// the flag is set and three more bytes follow the serial, they become the DIM version as
        /// six hex digits, e.g. 01 02 0A gives "01020A".
        /// </summary>
        internal override void decodeSerialNumber(byte[] data)
        {
            StringBuilder sn = new StringBuilder();

            // data[6] is part of the Manufacturing Data
            // [b7] = presence of DIM's hardware/firmware version
            // [b0-6] = length of the serial number

            m_serialNumber = "INVALID_SERIAL_NUMBER";
            m_dimVersion = "UNKNOWN";

            if (data == null || data.Length < 7)
            {
                return;
            }

            var len = data[6] & 0x7F;

            // The length must be 1 to MaxSerialNumberDataSize and fit within the bytes after index
            // 6.
            if (len <= 0 || len > Constants.MaxSerialNumberDataSize || len > data.Length - 7)
            {
                return;
            }

            serialNumberData = new byte[len];

            // Copy the characters from the manufacturing data being careful to avoid
            // including the trailing 0xff characters.
            Array.Copy(data, 7, serialNumberData, 0, len);

            // For BCD encoded serial numbers, only convert if we reasonable length (> 1), terminating with a 0xff character,
            // with a minimum number of 0xf's as the first two nibbles in the last valid serial number byte.  Spec indicates
            // at least 2 bytes of 0xff should be present for 10+ digit serial numbers.
            if ((len >= 2) && (serialNumberData[len - 1] == 0xff) && ((serialNumberData[len - 2] >> 4) == 0x0f))
            {
                // After reversal byte 0 is the 0xff terminator and byte 1 carries the 0xf filler
                // nibble, so digits start with byte 1's low nibble. Example: stored 21 F3 FF
                // reverses to FF F3 21 and gives "321". Each nibble is appended as a decimal
                // number, so a nibble above 9 adds two characters.
                Array.Reverse(serialNumberData);
                sn.Append(serialNumberData[1] & 0x0f);
                for (int i = 2; i < len; i++)
                {
                    sn.Append((serialNumberData[i] >> 4));    // Hi nibble
                    sn.Append(serialNumberData[i] & 0x0f);    // Low nibble
                }
                m_serialNumber = sn.ToString();
            }
            else
            {
                // For ascii encoded serial numbers, copy in reverse order up to
                // the first non-printable character.
                for (int i = 0; i <= len-1; i++)
                {
                    // Reads from the last byte backward and stops at the first byte below 0x20 or
                    // above 0x7F; stored bytes 43 42 41 give "ABC".
                    if (serialNumberData[len - i - 1] < 0x020 || serialNumberData[len - i - 1] > 0x07f)
                    {
                        break;
                    }
                    sn.Append((char)serialNumberData[len - i - 1]);
                }
                m_serialNumber = sn.ToString();
            }

            // Check the presence of the DIM's hardware/fiware version
            if ((data[6] & 0x80) != 0 && data.Length >= len + 10)
            {
                // Get the DIM hw/fw version
                m_dimVersion = string.Format("{0:X2}{1:X2}{2:X2}",
                        data[len + 7],
                        data[len + 8],
                        data[len + 9]);
            }
        }

        /// <summary>
        /// Byte 0 is the length, 1 to MaxModelNumberDataSize and no more than the bytes that
        /// follow; the model bytes are then written last to first as two hex digits each, so 02 34
        /// 12 gives "1234". Rejected input leaves "INVALID_MODEL_NUMBER".
        /// </summary>
        internal override void decodeModelNumber(byte[] data)
        {
            StringBuilder mn = new StringBuilder();

            m_modelNumber = "INVALID_MODEL_NUMBER";

            if (data == null || data.Length < 1)
            {
                return;
            }

            var len = data[0];
            if (len <= 0 || len > Constants.MaxModelNumberDataSize || len > data.Length - 1)
            {
                return;
            }

            modelNumberData = new byte[len];
            Array.Copy(data, 1, modelNumberData, 0, len);

            for (int i = len - 1; i >= 0; --i)
            {
                mn.Append(modelNumberData[i].ToString("X2"));
            }
            m_modelNumber = mn.ToString();

        }

        /// <summary>
        /// Byte 0 of a reply is the command id and byte 1 its status; frameData is the rest and is
        /// empty for a two-byte reply. Frames shorter than two bytes are ignored.
        /// </summary>
        internal override void onBleCommProtocolDataReceived(byte[] data, int len)
        {
            if (data.Length < 2)
            {
                return;
            }

            // Any id at or above BLECommIntInvalidOp is logged as an Rx counter loss of sync and
            // drops the link with BLEProtocolError.
            if (data[0] >= (byte)BleCommProtocolCmdId.BLECommIntInvalidOp)
            {
                BLECommProxyTrace.TraceInfo("Rx <= length " + data.Length.ToString() + "[" + Utilities.ByteArrayToHexString(data) + "]", TraceListener.SecurityEventType.Invalid);
                BLECommProxyTrace.TraceWarning("RxCounter OutOfSync, Invalid NGQBLECommProtocol CmdId[" + data[0].ToString() + "] was received");
                DeviceManagerInternal.disconnectDevice(CommProxyStatus.BLEProtocolError);
                return;
            }

            var frameData = new byte[data.Length - 2];
            if( data.Length > 2)
                Array.Copy(data, 2, frameData, 0, data.Length - 2);

            switch (data[0])
            {
                case (byte)BleCommProtocolCmdId.BLECommIntConnectionTypeReq:
                    // Connection type and communication role replies reach the state machine only
                    // with a success status, while security information is forwarded whatever its
                    // status.
                    if (data[1] == (byte)BleCommProtocolStatus.BLECommProtocolSuccess)
                    {
                        NGQConnectionStateMachine.sessionconnect_checkin(frameData);
                    }
                    break;
                case (byte)BleCommProtocolCmdId.BLECommIntSecurityInformationReq:
                    NGQConnectionStateMachine.securityInformation_checkin(frameData);
                    break;
                case (byte)BleCommProtocolCmdId.BLECommIntCommunicationRoleReq:
                    if (data[1] == (byte)BleCommProtocolStatus.BLECommProtocolSuccess)
                    {
                        NGQConnectionStateMachine.communicationRole_checkin(frameData);
                    }
                    break;
                case (byte)BleCommProtocolCmdId.BLECommIntInitiatePairingReq:
                    // RelationshipKey is sent to Device
                    if (data[1] == (byte)BleCommProtocolStatus.BLECommProtocolSuccess &&
                        DeviceManagerInternal.bondInitiator == 1 &&
                        this.m_relationshipState != RelationshipStateType.ValidRelationship)
                    {
                        // Create Relationship CMD
                        Command cmd = DeviceManagerInternal.curCmdFactory.CreateInitiatePairingCmd();
                        // The pairing command is sent only after a successful reply, when
                        // bondInitiator is 1 and no relationship is valid yet; a null command from
                        // the factory means nothing is sent.
                        if (cmd != null)
                        {
                            DeviceManagerInternal.executeCommand(cmd, false, false);
                        }
                    }
                    break;
                case 3:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 19:
                case 21:
                    // Replies to these commands need no further handling here
                    break;
                default:
                    // An unhandled id in a bare two-byte reply drops the link; longer frames with
                    // an unhandled id are ignored.
                    if (data.Length == 2)
                    {
                        BLECommProxyTrace.TraceInfo("Rx <= length " + data.Length.ToString() + "[" + Utilities.ByteArrayToHexString(data) + "]", TraceListener.SecurityEventType.Invalid);
                        BLECommProxyTrace.TraceWarning("TxCounter OutOfSync, Invalid NGQBLECommProtocol CmdId[" + data[0].ToString() + "] was received");
                        DeviceManagerInternal.disconnectDevice(CommProxyStatus.BLEProtocolError);
                    }
                    break;
            }
        }

        #region AnyProtocol Unsolicited Update

        /// <summary>
        /// The agent mode is forwarded to the delegate when one is set; otherwise it is only
        /// traced.
        /// </summary>
        internal override void onAgentModeUpdate(byte agentMode)
        {
            // Q residential not in Agent Mode
            BLECommProxyTrace.TraceInfo($"({m_serialNumber}).onAgentModeUpdate AgentMode[{agentMode:X2}]", TraceListener.SecurityEventType.Invalid);

            if (m_delegate != null)
            {
                m_delegate.AgentModeUpdate(this, new AgentModeUpdateMsgArgs(agentMode));
            }
        }

        /// <summary>
        /// Alert status is traced, then passed to the delegate if one is set.
        /// </summary>
        public override void onAlertUpdate(byte alertStatus)
        {
            BLECommProxyTrace.TraceInfo($"({m_serialNumber}).onAlertUpdate alertStatus[{alertStatus:X2}]", TraceListener.SecurityEventType.Invalid);

            var alertStatusEventArgs = new AlertStatusMsgArgs(alertStatus);
            if (m_delegate != null)
            {
                m_delegate.AlertStatusUpdate(this, alertStatusEventArgs);
            }
        }

        internal override void onConnParamsUpdate(ushort minInterval, ushort maxInterval, ushort connInterval, ushort latency, ushort supervisionTimeout)
        {
            // The base class handles the new parameters first; the state machine is notified
            // afterwards.
            base.onConnParamsUpdate(minInterval, maxInterval, connInterval, latency, supervisionTimeout);
            NGQConnectionStateMachine.connparams_checkin();
        }

        #endregion AnyProtocol Unsolicited Update
    };
    #endregion DeviceEntryNGQ extends DeviceEntryInternal
}
