/*
 * Tests three layers of the Bluetooth core in process: a frame encrypted under the session key, a
 * telemetry frame with an integrity check, and an identity record signed by a generated CA key.
 * The frame test sets the core's current device and resets the frame parser before building a
 * frame, because creating and parsing use the key of that device. The identity test stores the CA
 * public key as a session attribute on the device manager before the credential parser reads and
 * verifies the record.
 */
using System;
using System.Linq;
using DordaTec;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests.Dorda
{
    /// <summary>
    /// The frame, telemetry and identity layers of the Bluetooth core. One class, because the
    /// core's link state is static.
    /// </summary>
    public class BleCoreTests
    {
        [Fact]
        public void EncryptedFrameIsParsedBackUnderTheSessionKey()
        {
            var device = new DeviceEntryNGQ("00:11:22:33:44:55", Constants.NGQDeviceName, "SN1", "1234");
            // A fixed key of bytes 1 through 16 on the device set as current, so that create and
            // parse use the same key.
            device.m_sessionKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            DeviceManagerInternal.currentDevice = device;
            BleFrameParser.reset();
            byte[] payload = { 0x60, 0x03, 0x00, 0x01, 0x02 };

            byte[] frame = BleFrameParser.createBleFrame(BleCommProtocol.DIM, payload, true, KeyType.SESSION_KEY);

            Assert.Equal((byte)BleCommProtocol.DIM, frame[0]);
            // The protocol byte stays readable at the front, while the bytes after the header must
            // differ from the payload.
            Assert.NotEqual(payload, frame.Skip(Constants.BleFrameHeaderSize).ToArray());
            Assert.True(BleFrameParser.parseBleFrame(frame, out BleCommProtocol protocol, out byte[] parsed));
            Assert.Equal(BleCommProtocol.DIM, protocol);
            Assert.Equal(payload, parsed);
            // Parsing the same frame a second time is refused, so the parser keeps state between
            // calls; the reset above starts that state fresh.
            Assert.False(BleFrameParser.parseBleFrame(frame, out _, out _));
        }

        [Fact]
        public void TelemetryFrameWithOneByteChangedIsRefused()
        {
            byte[] payload = { 0x63, 0x02, 0x05, 0x00 };
            byte[] frame = new byte[Constants.MAX_TLM_FRAME_SIZE];
            int size = 0;
            // The buffer is sized to the largest telemetry frame, and the create call sets size
            // through its ref argument; parsing reads that many bytes.
            TelemetryFrameParser.createTelemFrame(TelemetryFrameType.DIM, TelemetryFrameDataIdentifier.Start, false, payload, payload.Length, ref frame, ref size);

            Assert.True(TelemetryFrameParser.parseTelemFrame(frame, size, out TelemetryFrameType type, out DataTransferStatus status, out byte[] parsed));
            Assert.Equal((TelemetryFrameType.DIM, DataTransferStatus.Start), (type, status));
            Assert.Equal(payload, parsed);

            // Flips the lowest bit of byte 3 and parses the same size again, which must now fail.
            frame[3] ^= 0x01;
            Assert.False(TelemetryFrameParser.parseTelemFrame(frame, size, out _, out _, out _));
        }

        [Fact]
        public void IdentityRecordIsCheckedAgainstTheCaKey()
        {
            var curve = SecNamedCurves.GetByName("secp256r1");
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
            AsymmetricCipherKeyPair ca = generator.GenerateKeyPair();
            AsymmetricCipherKeyPair implant = generator.GenerateKeyPair();
            // The CA key is stored as the encoded point with its first byte, the format byte,
            // dropped.
            DeviceManager.Instance.SetSessionAttribute(SessionAttribute.CAPublicKey, ((ECPublicKeyParameters)ca.Public).Q.GetEncoded().Skip(1).ToArray());

            // The signed part is the byte 2, the implant's point in the same form, and 16 zero
            // bytes.
            byte[] signedPart = new byte[] { 2 }.Concat(((ECPublicKeyParameters)implant.Public).Q.GetEncoded().Skip(1)).Concat(new byte[16]).ToArray();
            // PLAIN-ECDSA yields the raw r and s values rather than a DER sequence.
            ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, ca.Private);
            signer.BlockUpdate(signedPart, 0, signedPart.Length);
            // The reply is a leading 0 byte, then the signed part, then the signature.
            byte[] reply = new byte[] { 0 }.Concat(signedPart).Concat(signer.GenerateSignature()).ToArray();

            Assert.Equal(CommProxyStatus.Success, CredentialParser.processFrame(reply, reply.Length));
            Assert.Equal(CommProxyStatus.Success, CredentialParser.verifyCredentials());

            // Byte 2 is the first byte of the implant key, after the 0 and the 2. The frame still
            // parses, but verification against the CA key must fail.
            reply[2] ^= 0x01;
            Assert.Equal(CommProxyStatus.Success, CredentialParser.processFrame(reply, reply.Length));
            Assert.NotEqual(CommProxyStatus.Success, CredentialParser.verifyCredentials());
        }
    }
}
