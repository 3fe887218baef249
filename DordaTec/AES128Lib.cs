using System;
using System.Security.Cryptography;

namespace DordaTec
{
    /// <summary>
    /// AES-128 block operations: ECB for the advertised serial and model block and the ICM passkey,
    /// and the counter-mode transform that BleFrameParser applies to each frame.
    /// </summary>
    internal static class AES128Lib
    {
        /// <summary>
        /// Decrypts whole 16-byte blocks with a 16-byte key, without padding.
        /// </summary>
        internal static byte[] AES_DecryptData(byte[] data, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptEcb(data, PaddingMode.None);
            }
        }

        /// <summary>
        /// Counter mode: each 16-byte block of data is XORed with the encryption of counterBlock,
        /// whose last four bytes count up by one per block. The same call encrypts and decrypts.
        /// </summary>
        internal static byte[] AES_CTR(byte[] data, byte[] key, byte[] counterBlock)
        {
            byte[] result = new byte[data.Length];
            byte[] block = (byte[])counterBlock.Clone();
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                for (int offset = 0; offset < data.Length; offset += 16)
                {
                    byte[] keyStream = aes.EncryptEcb(block, PaddingMode.None);
                    for (int i = 0; i < 16 && offset + i < data.Length; i++)
                    {
                        result[offset + i] = (byte)(data[offset + i] ^ keyStream[i]);
                    }
                    for (int i = 15; i >= 12 && ++block[i] == 0; i--)
                    {
                    }
                }
            }
            return result;
        }
    }
}
