using System;

namespace Cytebex.Services.Platform.Security
{
    /// <summary>
    /// Thrown by AesEncrypt when encrypting fails; the cause is the inner exception.
    /// </summary>
    public class EncryptionException : Exception
    {
        public EncryptionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by AesDecrypt when decrypting fails, for example when the key or the bytes are not
    /// the ones that were used to encrypt; the cause is the inner exception.
    /// </summary>
    public class DecryptionException : Exception
    {
        public DecryptionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
