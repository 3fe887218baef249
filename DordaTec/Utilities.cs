/*
 * Byte-array helpers for hex text and slicing, plus a pattern for name="value" attribute lists.
 */
using System;
using System.Text.RegularExpressions;

namespace DordaTec
{
    public static class Utilities
    {
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", " ").ToUpper();
        }

        public static byte[] StringToByteArray(string str)
        {            
            // Empty or odd-length input gives an empty array. Each character pair becomes one
            // byte, high nibble first, e.g. "1aF0" gives {0x1A, 0xF0}. Characters outside 0-9, A-F
            // and a-f are not rejected.
            if (str.Length == 0 || str.Length % 2 !=0)
            {
                return new byte[0];
            }

            byte[] byteArray = new byte[str.Length / 2];
            int strIndex = 0;
            int arrayIndex = 0;
            while (arrayIndex < byteArray.Length)
            {
                char c = str[strIndex];

                byteArray[arrayIndex] = (byte)((c <= '9' ? c - '0' : (c <= 'Z' ? c - 'A' + 10 : c - 'a' + 10)) << 4);
                c = str[++strIndex];
                byteArray[arrayIndex] |= (byte)(c <= '9' ? c - '0' : (c <= 'Z' ? c - 'A' + 10 : c - 'a' + 10));
                ++arrayIndex;
                ++strIndex;
            }

            return byteArray;
        }

        public static byte[] Slice(byte[] source, int start, int end)
        {
            // end is exclusive, and a negative end counts back from the length. For example, with
            // length 10, start 2 and end -1, indices 2 to 8 are copied.
            if (end < 0)
                end = source.Length + end;

            int len = end - start;
            byte[] res = new byte[len];

            for (int i = 0; i < len; i++)
                res[i] = source[i + start];

            return res;
        }

        public static readonly Regex RegexAttribute = new Regex(@"^\s*(?:([a-zA-Z0-9-_]+)=""([a-z A-Z.0-9-_]+)""(?:\s+|$))+$");
    }
}
