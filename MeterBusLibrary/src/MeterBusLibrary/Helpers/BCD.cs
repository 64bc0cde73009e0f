/*
 * Converts between byte arrays and decimal digit strings in packed BCD, two digits per byte, with
 * the least significant byte first in the array and the most significant digits first in the
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeterBusLibrary.Helpers
{
    public static class BCD
    {
        /// <summary>
        /// Reverses the bytes and prints each one as two uppercase hex digits, so {0x78, 0x56,
        /// 0x34, 0x12} gives "12345678"; a nibble above 9 shows as a letter.
        /// </summary>
        public static string BCDToString(this IEnumerable<byte> bytes) => string.Join(string.Empty, bytes.Reverse().Select(b => b.ToString("X2")));

        /// <summary>
        /// An odd-length string gets a leading zero, so "12345" becomes "012345" and packs to
        /// {0x01, 0x23, 0x45}, which is returned reversed as {0x45, 0x23, 0x01}. Each pair is read
        /// as two hex digits, so a letter nibble from BCDToString converts back; any exception,
        /// such as on null input or a character that is not a hex digit, returns null.
        /// </summary>
        public static byte[] StringToBCD(this string BCDStr)
        {
            try
            {
                // 去除前后空格
                string BCDStrAlt = BCDStr.Trim().Replace(" ", "");

                if (Convert.ToBoolean(BCDStrAlt.Length & 1))
                    BCDStrAlt = "0" + BCDStrAlt;
                // 获取转换后byte[]的长度
                byte[] bBCDStrAltBytes = new byte[BCDStrAlt.Length / 2];
                for (int iCount = 0; iCount < (BCDStrAlt.Length / 2); iCount++)
                {
                    bBCDStrAltBytes[iCount] = Convert.ToByte(BCDStrAlt.Substring(iCount * 2, 2), 16);
                }
                // 反序
                Array.Reverse(bBCDStrAltBytes);
                return bBCDStrAltBytes;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
