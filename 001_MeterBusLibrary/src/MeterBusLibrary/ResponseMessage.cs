/*
 * Entry point of the reply parser. A received frame is either a bare acknowledgement or a long
 * frame (68 L L 68 C A CI data CS 16) whose layout and checksum are checked the same way
 * MBus.Analysis.ReadDataCleaning checks them; a long frame with CI 0x72 is handed to
 * Responses.VariableData. Anything else throws, and the callers catch.
 */
using System.IO;
using System.Linq;

namespace MeterBusLibrary
{
    internal static class ResponseMessage
    {
        /// <summary>
        /// Bytes after the frame are ignored, as in ReadDataCleaning. The messages of the thrown
        /// InvalidDataException are those ReadDataCleaning sets for the same faults.
        /// </summary>
        public static Responses.Base Parse(byte[] frame)
        {
            if (frame == null || frame.Length == 0)
                throw new InvalidDataException("revBuffer Error");
            if (frame[0] == (byte)ResponseCodes.ACK)
                return new Responses.Base();
            if (frame[0] != (byte)ResponseCodes.LONG_FRAME || frame.Length < 4 || frame[3] != (byte)ResponseCodes.LONG_FRAME)
                throw new InvalidDataException("DataError");
            if (frame[1] != frame[2])
                throw new InvalidDataException("CountError");

            // 4 header bytes, L bytes from C to the last data byte, checksum and stop byte.
            int length = frame[1];
            if (frame.Length < length + 6 || frame[length + 5] != (byte)ResponseCodes.FRAME_END)
                throw new InvalidDataException("DataLengthError");
            if (frame[length + 4] != (byte)frame.Skip(4).Take(length).Sum(b => b))
                throw new InvalidDataException("CheckSumError");

            // C and A at 4 and 5, CI at 6; the data runs from 7 up to the checksum.
            const byte CI_VariableData = 0x72;
            if (length < 3 || frame[6] != CI_VariableData)
                throw new InvalidDataException("CI Error");
            return new Responses.VariableData(frame.Skip(7).Take(length - 3).ToArray());
        }
    }
}
