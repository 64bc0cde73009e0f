/*
 * Two-bit codes that say which kind of reading a record holds.
 */
namespace MeterBusLibrary.Domain
{
    public enum Functions : byte
    {
        Instantaneous       = 0b_00,
        Maximum             = 0b_01,
        Minimum             = 0b_10,
        ValueDuringError    = 0b_11
    }
}
