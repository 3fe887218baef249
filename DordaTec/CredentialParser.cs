using System;

using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DordaTec
{
    /// <summary>
    /// Reads the agent's reply to the identity (role) command and checks the identity record in it
    /// against the CA key (session attribute CAPublicKey, 64 bytes X‖Y on secp256r1).
    /// Reply data: [0] relationship state in bits 0-1, then the identity record.
    /// Identity record: [0] bonding phase, [1..65) the agent's public key X‖Y, [65..81) its random
    /// number, [81..145) the CA's ECDSA signature (SHA-256, r‖s) over the 81 bytes before it.
    /// </summary>
    internal static class CredentialParser
    {
        #region fields

        private const int RecordOffset = 1;
        private const int RandomNumberSize = 16;
        private const int SignatureSize = 64;
        private static readonly int SignedSize = 1 + Constants.PUBLIC_KEY_SIZE + RandomNumberSize;

        internal static byte[] publicKey = new byte[Constants.PUBLIC_KEY_SIZE];
        internal static byte[] randomNum = new byte[Constants.MAX_RANDOM_NUM_LEN];
        internal static int randomNumLen = 0;
        internal static byte phase = 0;
        internal static byte[] imdRecord = new byte[0];

        #endregion fields

        /// <summary>
        /// Splits the reply into the fields above. A reply too short for a record is InvalidParam.
        /// </summary>
        internal static CommProxyStatus processFrame(byte[] data, int len)
        {
            if (data == null || len < RecordOffset + SignedSize + SignatureSize)
            {
                return CommProxyStatus.InvalidParam;
            }
            imdRecord = Utilities.Slice(data, RecordOffset, RecordOffset + SignedSize + SignatureSize);
            phase = imdRecord[0];
            Array.Copy(imdRecord, 1, publicKey, 0, Constants.PUBLIC_KEY_SIZE);
            Array.Copy(imdRecord, 1 + Constants.PUBLIC_KEY_SIZE, randomNum, 0, RandomNumberSize);
            randomNumLen = RandomNumberSize;
            return CommProxyStatus.Success;
        }

        /// <summary>
        /// Success only when the CA key is set and its signature over the record holds.
        /// </summary>
        internal static CommProxyStatus verifyCredentials()
        {
            byte[] caKey = DeviceManagerInternal.getSessionAttribute(SessionAttribute.CAPublicKey) as byte[];
            if (caKey == null || caKey.Length != Constants.PUBLIC_KEY_SIZE)
            {
                BLECommProxyTrace.TraceError("CA public key not configured", TraceListener.SecurityEventType.IMDPublicKeySignatureFailure);
                return CommProxyStatus.PKIKeyNotConfigured;
            }

            try
            {
                X9ECParameters ecP = SecNamedCurves.GetByName("secp256r1");
                ECDomainParameters ecSpec = new ECDomainParameters(ecP.Curve, ecP.G, ecP.N, ecP.H, ecP.GetSeed());
                byte[] encoded = new byte[Constants.PUBLIC_KEY_SIZE + 1];
                encoded[0] = 0x04;
                Array.Copy(caKey, 0, encoded, 1, Constants.PUBLIC_KEY_SIZE);

                ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                signer.Init(false, new ECPublicKeyParameters(ecP.Curve.DecodePoint(encoded), ecSpec));
                signer.BlockUpdate(imdRecord, 0, SignedSize);
                if (signer.VerifySignature(Utilities.Slice(imdRecord, SignedSize, SignedSize + SignatureSize)))
                {
                    return CommProxyStatus.Success;
                }
            }
            catch (Exception xcp)
            {
                BLECommProxyTrace.TraceError(xcp.Message, TraceListener.SecurityEventType.IMDPublicKeySignatureFailure);
            }
            BLECommProxyTrace.TraceError("IMD identity record signature check failed", TraceListener.SecurityEventType.IMDPublicKeySignatureFailure);
            return CommProxyStatus.NGQCyber_InvalidCredential;
        }
    }
}
