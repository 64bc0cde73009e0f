/*
 * Entry point of the reply parser. A received frame is checked and stripped by
 * MBus.Analysis.ReadDataCleaning; a bare acknowledgement gives Responses.Base, and a long frame
 * (68 L L 68 C A CI data CS 16) with CI 0x72 is handed to Responses.VariableData. Anything else
 * throws, and the callers catch.
 */
using System.IO;
using System.Linq;
using Protocol_Tool;

namespace MeterBusLibrary
{
    internal static class ResponseMessage
    {
        /// <summary>
        /// Bytes after the frame are ignored, as in ReadDataCleaning. The message of the thrown
        /// InvalidDataException is the errorMsg ReadDataCleaning sets for the fault.
        /// </summary>
        public static Responses.Base Parse(byte[] frame)
        {
            string errorMsg = "";
            // An ACK comes back as its one byte, a long frame as C, A, CI and the data.
            byte[] payload = MBus.Analysis.ReadDataCleaning(frame, ref errorMsg);
            if (payload == null)
                throw new InvalidDataException(errorMsg);
            if (frame[0] == (byte)ResponseCodes.ACK)
                return new Responses.Base();

            const byte CI_VariableData = 0x72;
            if (frame[0] != (byte)ResponseCodes.LONG_FRAME || payload.Length < 3 || payload[2] != CI_VariableData)
                throw new InvalidDataException("CI Error");
            return new Responses.VariableData(payload.Skip(3).ToArray());
        }
    }
}
