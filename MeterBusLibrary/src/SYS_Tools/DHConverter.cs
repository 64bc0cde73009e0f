/*
 * Byte-array conversions for callers that hold bytes: they go through StrHandling's hex text.
 */
using static SYS_Tools.DH_Tools;

namespace SYS_Tools
{
    /// <summary>
    /// 字节数组转换
    /// </summary>
    public static class DHConverter
    {
        /// <summary>
        /// 字节数组转16进制字符串
        /// </summary>
        public static string ArrayToHexStr(byte[] data, ref string errorMsg)
        {
            // Null data gives an empty string, and errorMsg is left untouched because nothing here
            // can fail.
            return StrHandling.ConvertByteToString_16(data);
        }

        /// <summary>
        /// 大端字节数组转数值
        /// </summary>
        public static class Num
        {
            /// <summary>
            /// The bytes are read as one big-endian bit pattern, so 3F 80 00 00 becomes 0x3F800000,
            /// which is 1.0f. A parse failure puts the message in errorMsg and returns 0.
            /// </summary>
            public static float ToFloat(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToFloat(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            /// <summary>
            /// The first byte is the most significant, so 01 02 gives 258 and FF FF gives -1. Too
            /// many bytes overflow, which sets errorMsg and returns 0.
            /// </summary>
            public static short ToInt16(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToInt16(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            public static int ToInt(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToInt(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            public static long ToInt64(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToInt64(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            /// <summary>
            /// Byte order is the same as in the signed forms, but FF FF gives 65535.
            /// </summary>
            public static ushort ToUInt16(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToUInt16(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            public static uint ToUInt(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToUInt32(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }

            /// <summary>
            /// Up to eight bytes fit; a ninth byte overflows, so errorMsg is set and the result is
            /// 0.
            /// </summary>
            public static ulong ToUInt64(byte[] data, ref string errorMsg)
            {
                return StrHandling.ConvertWithNum.HexStrToUInt64(StrHandling.ConvertByteToString_16(data), ref errorMsg);
            }
        }
    }
}
