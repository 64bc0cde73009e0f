/*
 * Two-bit codes for time units, from seconds at 0 to days at 3.
 */
namespace MeterBusLibrary.Domain
{
    public enum TimeMagnitudes : byte
    {
        seconds     = 0b_00,
        minutes     = 0b_01,
        hours       = 0b_10,
        days        = 0b_11
    }
}
