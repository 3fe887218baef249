using System.Runtime.CompilerServices;

namespace DordaTec
{
    /// <summary>
    /// Table-driven CRC-16 with polynomial 0x1021, most significant bit first. The start value
    /// comes from InitialCrc.
    /// </summary>
    internal class CrcService
    {
        internal ushort m_init;
        internal ushort[] m_table = new ushort[0x100];
        static ushort m_poly = 0x1021;

        public CrcService(InitialCrc init)
        {
            m_init = (ushort)init;
            ushort val, bx;
            // Entry i is the CRC of byte i shifted into the top of a zero register. For example,
            // m_table[0x01] is 0x1021.
            for (int i = 0; i < m_table.Length; ++i)
            {
                val = 0;
                bx = (ushort)(i << 8);

                for (int iter = 0; iter < 8; ++iter)
                {
                    if (((val ^ bx) & 0x8000) != 0)
                    {
                        val = (ushort)((val << 1) ^ m_poly);
                    }
                    else
                    {
                        val <<= 1;
                    }
                    bx <<= 1;
                }
                m_table[i] = val;
            }
        }
        public ushort CalculateCRC16(byte[] data, int dataLength)
        {
            // If dataLength exceeds the buffer, the initial value is returned unchanged, which is
            // the same result as dataLength 0.
            if (data.Length < dataLength)
                return m_init;

            ushort crc = m_init;
            for (int i = 0; i < dataLength; i++)
            {
                // The register's top byte, XORed with the next data byte, selects the table entry,
                // and the register then shifts left by one byte.
                crc = (ushort)((crc << 8) ^ m_table[((crc >> 8) ^ (0xff & data[i]))]);
            }
            return crc;
        }
    }

    internal static class SNConversionLib
    {
        /// <summary>
        /// Writes a big-endian binary number as out_len base-36 digits (0-9, then A-Z), most
        /// significant first and zero-padded. input is divided in place and holds the leftover
        /// quotient afterwards. {0x01, 0x00} with out_len 2 gives "74", since 256 = 7*36 + 4.
        /// </summary>
        public static bool Base2tobase36(byte[] input, int in_len, char[] output, int out_len)
        {
            // Set all to zero

            for (int i = 0; i < out_len; i++)
            {
                output[i] = (char) ('0');
            }

            // Repeatedly divide the input binary by 36 to perform convertion


            for (int i = out_len - 1; i >= 0; i--)
            {
                // Each division yields the next lower digit, so digits fill from the end.
                output[i] = Dividebuff(input, in_len, 36);

                if (output[i] <= 9)
                {
                    output[i] = (char)(output[i] + '0');
                }
                else
                {
                    output[i] = (char)(output[i] + 'A' - 10);
                }
            }

            // Check that the remaining input has been fully converted

            int index = in_len - 1;
            // The leftover quotient decides whether out_len digits held the whole value. A false
            // result means they did not.
            if (input[index] > 0)
            {
                return false;
            }

            for (index--; index >= 0; index--)
            {
                if (input[index] > 0)
                {
                    return false;
                }
            }

            return true;
        }                            
        
        /// <summary>
        /// In-place long division of a big-endian buffer that returns the remainder. Because rem
        /// &lt; divisor, num stays below divisor*256, so each quotient fits a byte. {0x01, 0x00}
        /// divided by 36 leaves {0x00, 0x07} and returns 4.
        /// </summary>
        static char Dividebuff(byte[] buf, int buf_len, int divisor) 
        {
            int i;
	        uint num = 0;	// dividend			
	        uint rem = 0;	// remainder			

	        // Divide multibyte buffer by at most 65,535
	        // The basic unit here is a BYTE, up to 0xff. However the
	        // tacit assumption is made that the maximum index value
	        // is 0xffff. So the dividend = (remainder from last
	        // divide) * 0x100 + (next byte) {no more than 0xffff}.
	        // The outer loop processes each byte. The values of
	        // remainder and quotient always remain under 0x10000.

	        for (i = 0; i < buf_len; i++) 
	        {
		        num += buf[i];
		        buf[i] = 0;
		        if (num >= divisor) 
		        {
			        buf[i] = (byte) (num / divisor);
		        }
		        rem = (uint) (num % divisor);
		        num = (rem << 8);
	        }	

	        return (char) rem;
        }
    }
}
