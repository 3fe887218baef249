using System;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Services.Platform.Logging;

namespace PatientApp.Utilities
{
    /// <summary>
    /// Takes a credential out of an identity record: a PEM certificate that carries the credential
    /// as a DER OCTET STRING in the extension named by the credential's identifier (an OID).
    /// </summary>
    public static class CredentialExtractor
    {
        /// <summary>
        /// The credential bytes, or null when the record is missing, is no certificate, or has no
        /// such extension.
        /// </summary>
        public static byte[] ExtractCredential(string identifier, string record)
        {
            if (identifier == null || record == null)
            {
                return null;
            }

            try
            {
                using (var certificate = X509Certificate2.CreateFromPem(record))
                {
                    var extension = certificate.Extensions[identifier];
                    return extension == null ? null : AsnDecoder.ReadOctetString(extension.RawData, AsnEncodingRules.DER, out _);
                }
            }
            catch (Exception e) when (e is System.Security.Cryptography.CryptographicException || e is ArgumentException || e is AsnContentException)
            {
                Log.Error(LogEnum.CatchErrorType, e, nameof(ExtractCredential));
                return null;
            }
        }
    }
}
