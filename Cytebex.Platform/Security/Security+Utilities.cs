using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Cytebex.Platform.Common.Extensions;

namespace Cytebex.Platform.Security
{
    public partial class Security
    {
        /// <summary>
        /// Creates an X.509 certificate from a PEM certificate and
        /// PEM private key.
        /// </summary>
        /// <param name="certPem">The PEM certificate.</param>
        /// <param name="privateKeyString">The PEM private key.</param>
        /// <returns></returns>
        public X509Certificate2 CreateX509CertificateFromPem(string certPem, string privateKeyString)
        {
            // The input is URL-safe Base64 of the PEM text, decoded before parsing.
            byte[] certBytes = certPem.Base64UrlSafeDecode();
            var certificateString = Encoding.UTF8.GetString(certBytes);

            // The private key argument must be PEM text matching the certificate's public key.
            return X509Certificate2.CreateFromPem(certificateString, privateKeyString);
        }
    }
}
