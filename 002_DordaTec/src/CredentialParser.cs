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
    /// Reply data: [0] relationship state in bits 0-1, [1] bonding phase, [2] length n of the random
    /// number, [3..3+n) random number, then the identity record.
    /// Identity record: [0] version, [1] length m of the identifier, [2..2+m) identifier (the
    /// serial number), then the 64-byte public key X‖Y, then the CA's ECDSA signature (SHA-256,
    /// DER) over all the bytes before it.
    /// </summary>
    internal static class CredentialParser
    {
        #region fields

        internal static byte[] publicKey = new byte[Constants.PUBLIC_KEY_SIZE];
        internal static byte[] randomNum = new byte[Constants.MAX_RANDOM_NUM_LEN];
        internal static int randomNumLen = 0;
        internal static byte phase = 0;
        internal static byte[] imdRecord = new byte[0];
        private static byte[] signedPart = new byte[0];
        private static byte[] signature = new byte[0];

        #endregion fields

        /// <summary>
        /// Splits the reply into the fields above. A reply too short for its own lengths is
        /// InvalidParam.
        /// </summary>
        internal static CommProxyStatus processFrame(byte[] data, int len)
        {
            if (data == null || len < 3)
            {
                return CommProxyStatus.InvalidParam;
            }
            int randomLen = data[2];
            int recordStart = 3 + randomLen;
            if (randomLen > Constants.MAX_RANDOM_NUM_LEN || len < recordStart + 2)
            {
                return CommProxyStatus.InvalidParam;
            }
            int keyStart = recordStart + 2 + data[recordStart + 1];
            int signatureStart = keyStart + Constants.PUBLIC_KEY_SIZE;
            if (len <= signatureStart)
            {
                return CommProxyStatus.InvalidParam;
            }

            phase = data[1];
            randomNumLen = randomLen;
            Array.Copy(data, 3, randomNum, 0, randomLen);
            imdRecord = Utilities.Slice(data, recordStart, len);
            Array.Copy(data, keyStart, publicKey, 0, Constants.PUBLIC_KEY_SIZE);
            signedPart = Utilities.Slice(data, recordStart, signatureStart);
            signature = Utilities.Slice(data, signatureStart, len);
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

                ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
                signer.Init(false, new ECPublicKeyParameters(ecP.Curve.DecodePoint(encoded), ecSpec));
                signer.BlockUpdate(signedPart, 0, signedPart.Length);
                if (signer.VerifySignature(signature))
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
