/*
 * Byte codes that mark an acknowledgement, the two frame starts and the frame end on the meter
 * bus.
 */
namespace MeterBusLibrary
{
    internal enum ResponseCodes : byte
    {
        ACK = 0xE5,
        LONG_FRAME = 0x68,
        SHORT_FRAME_START = 0x10,
        FRAME_END = 0x16
    }
}
