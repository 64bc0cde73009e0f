/*
 * Shared conversion and console helpers. Hex text is byte tokens of two upper-case hex digits
 * joined by single spaces, such as 01 03 00 0A. StrHandling converts between such text, bytes,
 * numbers, BCD and ASCII; ByteHandling joins, copies and compares byte arrays; ConsoleControl
 * writes lines to the console; Log hands on to File_Operations.Log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SYS_Tools
{
    /// <summary>
    /// 通用工具
    /// </summary>
    public static class DH_Tools
    {
        /// <summary>
        /// 日志，交给 File_Operations.Log
        /// </summary>
        public static void Log(string message)
        {
            // Both overloads pass straight through, so File_Operations decides where and how the
            // line is written.
            File_Operations.Log(message);
        }

        /// <summary>
        /// 日志，交给 File_Operations.Log
        /// </summary>
        public static void Log(string message, string logType)
        {
            File_Operations.Log(message, logType);
        }

        /// <summary>
        /// 控制台输出类型
        /// </summary>
        public enum ConsoleType
        {
            Info,
            None,
        }

        /// <summary>
        /// 控制台输出
        /// </summary>
        public static class ConsoleControl
        {
            /// <summary>
            /// 输出一行，withTime 时在前面加时间
            /// </summary>
            public static void CCLog(string message, bool withTime = true, ConsoleType type = ConsoleType.Info)
            {
                // When withTime is set, the local time with milliseconds is put in square brackets
                // directly before the message, with no space between them.
                string time = withTime ? "[" + DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff") + "]" : "";
                Console.WriteLine(time + message);
            }
        }

        /// <summary>
        /// 字节数组处理
        /// </summary>
        public static class ByteHandling
        {
            /// <summary>
            /// 拼接两个数组，null 视为空
            /// </summary>
            public static byte[] AddBytes(byte[] a, byte[] b)
            {
                // Null counts as empty, so AddBytes(null, null) gives a new empty array rather
                // than null, and the result is always a new array.
                return (a ?? new byte[0]).Concat(b ?? new byte[0]).ToArray();
            }

            /// <summary>
            /// 复制数组
            /// </summary>
            public static byte[] CopyBuffer(byte[] a)
            {
                // Cloning a byte array gives an independent copy of every byte, so later writes to
                // either array leave the other unchanged; null stays null.
                return a == null ? null : (byte[])a.Clone();
            }

            /// <summary>
            /// 长度和内容都相同
            /// </summary>
            public static bool ByteEquals(byte[] a, byte[] b)
            {
                // Two nulls are equal; a single null is equal to nothing else.
                if (a == null || b == null)
                    return a == b;
                return a.SequenceEqual(b);
            }

            /// <summary>
            /// 前 count 个字节相同
            /// </summary>
            public static bool ByteEquals(byte[] a, byte[] b, int count)
            {
                // A null array, or either array shorter than count, gives false even where the
                // available bytes match. A count of 0 with two non-null arrays gives true.
                if (a == null || b == null || a.Length < count || b.Length < count)
                    return false;
                return a.Take(count).SequenceEqual(b.Take(count));
            }
        }

        /// <summary>
        /// 字符串处理
        /// </summary>
        public static class StrHandling
        {
            /// <summary>
            /// 格式化16进制字符串：去空白、大写、两位一组以空格分隔，奇数位前补0
            /// </summary>
            public static string FormatCommand_16(string str)
            {
                // Null gives an empty string. All whitespace is dropped first, then an odd count
                // gets a leading 0, so "a bc" becomes "ABC", then "0ABC", then "0A BC". Characters
                // are not checked for being hex here.
                if (str == null)
                    return "";
                string s = new string(str.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpper();
                if (s.Length % 2 == 1)
                    s = "0" + s;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < s.Length; i += 2)
                {
                    if (i > 0)
                        sb.Append(' ');
                    sb.Append(s, i, 2);
                }
                return sb.ToString();
            }

            /// <summary>
            /// 是否为16进制字符串（至少一位16进制数，只含16进制数和空格）
            /// </summary>
            public static bool CheckStringIs_16(string str)
            {
                if (str == null)
                    return false;
                // Only the space counts as a separator, so a tab or line break fails. Text with no
                // hex digit, such as "" or "  ", also fails; lower-case digits pass.
                return str.Any(Uri.IsHexDigit) && str.All(c => c == ' ' || Uri.IsHexDigit(c));
            }

            /// <summary>
            /// 字节数组转16进制字符串
            /// </summary>
            public static string ConvertByteToString_16(byte[] data, int startIndex = 0)
            {
                if (data == null)
                    return "";
                // startIndex skips leading bytes: {1, 2, 3} from index 1 gives "02 03", and a
                // start past the end gives an empty string.
                return string.Join(" ", data.Skip(startIndex).Select(b => b.ToString("X2")));
            }

            /// <summary>
            /// 16进制字符串转字节数组，reverse 时倒序；不是16进制返回 null
            /// </summary>
            public static byte[] ConvertStringToByte_16(string hex, bool reverse = false)
            {
                // Normalising first lets loose input such as "1a2" parse as 01 A2.
                string s = FormatCommand_16(hex);
                // Null and all-whitespace input both normalise to an empty string: null then
                // returns null, anything else an empty array.
                if (s.Length == 0)
                    return hex == null ? null : new byte[0];
                // Any character that is not a hex digit fails the check, so the whole input gives
                // null rather than a partial result.
                if (!CheckStringIs_16(s))
                    return null;
                byte[] result = s.Split(' ').Select(t => Convert.ToByte(t, 16)).ToArray();
                // reverse flips the byte order, so "01 02" gives {0x02, 0x01}.
                if (reverse)
                    Array.Reverse(result);
                return result;
            }

            /// <summary>
            /// 整数转16进制字符串，至少 byteCount 个字节
            /// </summary>
            public static string ConvertIntToString_16(int value, int byteCount = 1)
            {
                // byteCount is a minimum width, not a limit: 0x1234 with byteCount 1 stays "12
                // 34", and 5 with byteCount 2 gives "00 05". A negative value prints all eight
                // digits of its two's complement.
                return FormatCommand_16(value.ToString("X").PadLeft(byteCount * 2, '0'));
            }

            /// <summary>
            /// 十进制数字按BCD放入 byteCount 个字节，左补0；出错返回空并写 errorMsg
            /// </summary>
            public static string ConvertBCDStringToHexStr(string digits, int byteCount, ref string errorMsg)
            {
                // Each decimal digit becomes one hex digit, two per byte, so "123" with byteCount
                // 2 gives "01 23". Empty or non-digit text sets NotBCD; more digits than byteCount
                // * 2 sets TooLong. Both return an empty string.
                if (string.IsNullOrEmpty(digits) || !digits.All(c => c >= '0' && c <= '9'))
                {
                    errorMsg = "NotBCD";
                    return "";
                }
                if (digits.Length > byteCount * 2)
                {
                    errorMsg = "TooLong";
                    return "";
                }
                return FormatCommand_16(digits.PadLeft(byteCount * 2, '0'));
            }

            /// <summary>
            /// 16进制字符串转ASCII文本
            /// </summary>
            public static string ConvertHexStrToASCII(string hex)
            {
                byte[] buf = ConvertStringToByte_16(hex);
                // Text that is not hex gives an empty string; bytes above 0x7F decode as '?' under
                // ASCII.
                return buf == null ? "" : Encoding.ASCII.GetString(buf);
            }

            /// <summary>
            /// ASCII文本转字节数组
            /// </summary>
            public static byte[] ConvertASCIIToByte(string str)
            {
                // Null becomes an empty array, and characters outside ASCII become '?'.
                return Encoding.ASCII.GetBytes(str ?? "");
            }

            /// <summary>
            /// 16进制字符串（大端）与数值互转
            /// </summary>
            public static class ConvertWithNum
            {
                private static string Clean(string hex)
                {
                    // Removing the spaces after normalising turns "1 23" into "0123", the single
                    // number that Convert parses in base 16.
                    return FormatCommand_16(hex).Replace(" ", "");
                }

                public static float HexStrToFloat(string hex, ref string errorMsg)
                {
                    try
                    {
                        // The text is parsed as a 32-bit integer and its bits are reinterpreted as
                        // a float. GetBytes and ToSingle use the same byte order, so the result is
                        // the IEEE pattern written in the text on any machine. More than eight
                        // digits overflow into the catch.
                        return BitConverter.ToSingle(BitConverter.GetBytes(Convert.ToUInt32(Clean(hex), 16)), 0);
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return 0;
                    }
                }

                public static short HexStrToInt16(string hex, ref string errorMsg)
                {
                    // Base-16 parsing reads a full-width pattern as two's complement, so FFFF
                    // gives -1. On any exception the message goes to errorMsg and the result is 0,
                    // so only errorMsg tells a failure from a real zero.
                    try { return Convert.ToInt16(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static int HexStrToInt(string hex, ref string errorMsg)
                {
                    try { return Convert.ToInt32(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static long HexStrToInt64(string hex, ref string errorMsg)
                {
                    try { return Convert.ToInt64(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static ushort HexStrToUInt16(string hex, ref string errorMsg)
                {
                    try { return Convert.ToUInt16(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static uint HexStrToUInt32(string hex, ref string errorMsg)
                {
                    try { return Convert.ToUInt32(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static ulong HexStrToUInt64(string hex, ref string errorMsg)
                {
                    try { return Convert.ToUInt64(Clean(hex), 16); }
                    catch (Exception ex) { errorMsg = ex.Message; return 0; }
                }

                public static string Int16ToHexStr(short value, ref string hexStr)
                {
                    // X4 prints the two's complement, so -2 gives "FF FE". The same text is both
                    // stored in hexStr and returned.
                    hexStr = FormatCommand_16(value.ToString("X4"));
                    return hexStr;
                }

                public static string IntToHexStr(int value, ref string hexStr)
                {
                    hexStr = FormatCommand_16(value.ToString("X8"));
                    return hexStr;
                }

                public static string Int64ToHexStr(long value, ref string hexStr)
                {
                    hexStr = FormatCommand_16(value.ToString("X16"));
                    return hexStr;
                }

                /// <summary>
                /// 能读回同一 float 的最短十进制文本，不用指数形式
                /// </summary>
                public static string ChangeFloatToRawStr(float value)
                {
                    // NaN and the infinities have no digit form, so they are returned as their
                    // invariant names.
                    if (float.IsNaN(value) || float.IsInfinity(value))
                        return value.ToString(CultureInfo.InvariantCulture);
                    string s = "";
                    // Precision rises from 1 to 9 significant digits and stops at the first text
                    // that reads back as the same float. Nine digits always round-trip a float,
                    // and 0.1f already gives "0.1" at p = 1.
                    for (int p = 1; p <= 9; p++)
                    {
                        s = value.ToString("G" + p, CultureInfo.InvariantCulture);
                        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float back) && back == value)
                            break;
                    }
                    // G switches to exponent form when the exponent is -5 or below, or at least
                    // the precision; 1e10f at p = 1 gives "1E+10", which the steps below expand.
                    int e = s.IndexOf('E');
                    if (e < 0)
                        return s;
                    // 展开指数形式，例如 1E-05 为 0.00001
                    string sign = s.StartsWith("-") ? "-" : "";
                    // For "-1.5E-07" the sign is "-", the mantissa "1.5" and exp -7.
                    string mantissa = s.Substring(sign.Length, e - sign.Length);
                    int exp = int.Parse(s.Substring(e + 1), CultureInfo.InvariantCulture);
                    int dot = mantissa.IndexOf('.');
                    string digits = mantissa.Replace(".", "");
                    // point is where the decimal point lands in digits: mantissa "1.5" has its dot
                    // at 1, so with exp -7 point is -6 and digits is "15".
                    int point = (dot < 0 ? mantissa.Length : dot) + exp;
                    // A point at or before the first digit needs leading zeros: point -6 gives
                    // "0." plus six zeros plus "15", which is 0.00000015.
                    if (point <= 0)
                        return sign + "0." + new string('0', -point) + digits;
                    // A point at or past the end pads with zeros: "1E+10" has digits "1" and point
                    // 11, giving 10000000000.
                    if (point >= digits.Length)
                        return sign + digits + new string('0', point - digits.Length);
                    return sign + digits.Substring(0, point) + "." + digits.Substring(point);
                }
            }
        }
    }
}
