/*
 * Codes for how a record's value is stored: signed binary integers of 8 to 64 bits, BCD by digit
 * count, variable length, or special functions, each fitting in one byte.
 */
namespace MeterBusLibrary.Domain
{
    public enum DataTypes : byte
    {
        _No_data            = 0x00,
        _8_Bit_Integer      = 0x01,
        _16_Bit_Integer     = 0x02,
        _32_Bit_Integer     = 0x04,
        _64_Bit_Integer     = 0x07,
        _2_digit_BCD        = 0x09,
        _4_digit_BCD        = 0x0A,
        _6_digit_BCD        = 0x0B,
        _8_digit_BCD        = 0x0C,
        _variable_length    = 0x0D,
        _12_digit_BCD       = 0x0E,
        _Special_Functions  = 0x0F
    }
}
