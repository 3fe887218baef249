namespace Cytebex.Platform.Security
{
    internal static class Constants
    {
        // https://stackoverflow.com/questions/16177265/which-aes-key-size-should-i-use-in-net
        internal const int DefaultAesKeyBitSize = 256;

        // standard IV size for AES-GCM
        internal const int DefaultAesIVBitSize = 96;
        // maximum value as tag
        internal const int DefaultAesMacBitSize = 128;
        internal const int RsaKeySize = 2048;
        internal const int EcRandomSeedSize = 32;
        // https://www.cryptosys.net/pki/Asn1Prepend_2048.html
        internal const int EcIVBitSize = 96;
        /// <summary>
        /// The 96-bit IV above is 12 bytes and this 128-bit tag 16 bytes.
        /// </summary>
        internal const int EcMacBitSize = 128;
        internal const int EcRelationshipKeyBitSize = 256;
        internal const string EcPrependBytes = "AAAAAQ==";

        // keyStore and certStore need to have a password
        internal const string CertificatePassword = "<CERTIFICATE_PASSWORD>";

        /// <summary>
        /// Public, but the enclosing class is internal, so this is reachable only where internals
        /// are visible.
        /// </summary>
        public const string QACertificateIssuer = "Prod Tech Enterprise Certificate Authority";
    }
}
