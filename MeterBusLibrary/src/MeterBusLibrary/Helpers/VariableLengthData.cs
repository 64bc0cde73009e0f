/*
 * Reads one variable-length M-Bus value from a BinaryReader. A leading length byte sets both how
 * many bytes follow and whether they are ASCII text, positive or negative BCD, a binary integer or
 * a float. The reader advances past the length byte and its payload.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MeterBusLibrary.Helpers
{
    internal static class VariableLengthData
    {
        /// <summary>
        /// Reads one length byte, then that many bytes, and reverses them so the last byte read
        /// becomes the first character.
        /// </summary>
        public static string ReadString(BinaryReader source)
        {
            int length = source.ReadByte();
            byte[] textBytes = source.ReadBytes(length);
            Array.Reverse(textBytes);
            return Encoding.ASCII.GetString(textBytes);
        }
        
        public static object ReadValue(BinaryReader source)
        {
            int lvar = source.ReadByte();
            if (lvar >= 0x00 && lvar <= 0xBF)
            {
                //ASCII string with lvar characters (00h = empty string)
                byte[] textBytes = source.ReadBytes(lvar);
                Array.Reverse(textBytes);
                return Encoding.ASCII.GetString(textBytes);
            }
            else if (lvar >= 0xC0 && lvar <= 0xCF)
            {
                //Positive BCD number (00...99999999…) with lvar - C0h bytes
                lvar -= 0xC0;
                byte[] numberBytes = source.ReadBytes(lvar);
                // Each byte holds two digits, so the type is chosen by what fits: 1 byte (up to
                // 99) as sbyte, 2 bytes as Int16, 4 bytes as Int32, and up to 9 bytes (18 digits)
                // as Int64. For example, 0xC2 followed by 0x34 0x12 reads "1234" and returns Int16
                // 1234; more than 9 bytes throws OverflowException.
                if (lvar <= 1) return sbyte.Parse(numberBytes.BCDToString());
                else if (lvar <= 2) return Int16.Parse(numberBytes.BCDToString());
                else if (lvar <= 4) return Int32.Parse(numberBytes.BCDToString());
                else if (lvar <= 9) return Int64.Parse(numberBytes.BCDToString());
                else throw new OverflowException();
            }
            else if (lvar >= 0xD0 && lvar <= 0xDF)
            {
                //Negative BCD number (-00000001…-99999999) with lvar - D0h bytes
                lvar -= 0xD0;
                byte[] negativeBCDNumberBytes = source.ReadBytes(lvar);
                // Uses the same sizing as the positive branch, but unary minus promotes sbyte and
                // Int16 to int, so 1- and 2-byte negatives come back boxed as int.
                if (lvar <= 1) return -sbyte.Parse(negativeBCDNumberBytes.BCDToString());
                else if (lvar <= 2) return -Int16.Parse(negativeBCDNumberBytes.BCDToString());
                else if (lvar <= 4) return -Int32.Parse(negativeBCDNumberBytes.BCDToString());
                else if (lvar <= 9) return -Int64.Parse(negativeBCDNumberBytes.BCDToString());
                else throw new OverflowException();
            }
            else if (lvar >= 0xE0 && lvar <= 0xEF)
            {
                //Binary number with lvar - E0h bytes, stored lowest byte first.
                lvar -= 0xE0;
                byte[] binaryNumberBytes = source.ReadBytes(lvar);
                // The sign byte (FF when the highest byte read is negative, else 00) is appended to
                // reach the target width, so a 0xE0 length with no payload returns 0 and E3 64 FF FF
                // returns -156; BitConverter then converts in the machine's (little-endian) order.
                byte sign = (byte)(binaryNumberBytes.LastOrDefault() >= 0x80 ? 0xFF : 0x00);
                if (lvar <= 1) return (sbyte)(new byte[1 - binaryNumberBytes.Length].Concat(binaryNumberBytes)).ToArray()[0];
                else if (lvar <= 2) return BitConverter.ToInt16(binaryNumberBytes.Concat(Enumerable.Repeat(sign, 2 - binaryNumberBytes.Length)).ToArray(), 0);
                else if (lvar <= 4) return BitConverter.ToInt32(binaryNumberBytes.Concat(Enumerable.Repeat(sign, 4 - binaryNumberBytes.Length)).ToArray(), 0);
                else if (lvar <= 8) return BitConverter.ToInt64(binaryNumberBytes.Concat(Enumerable.Repeat(sign, 8 - binaryNumberBytes.Length)).ToArray(), 0);
                else throw new OverflowException();
            }
            else if (lvar >= 0xF0 && lvar <= 0xFA)
            {
                //Floating point number with lvar – F0 bytes
                lvar -= 0xF0;
                byte[] floatBytes = source.ReadBytes(lvar);
                // Only 4-byte (0xF4) and 8-byte (0xF8) payloads are converted; other counts in
                // 0xF0–0xFA throw NotImplementedException, as does any lvar above 0xFA.
                if (lvar == 0x04) return BitConverter.ToSingle(floatBytes, 0);
                else if (lvar == 0x08) return BitConverter.ToDouble(floatBytes, 0);
                else throw new NotImplementedException();
            }
            else throw new NotImplementedException();
        }
    }
}
