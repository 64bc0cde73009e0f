/*
 * Four-bit codes for what a meter measures. All sixteen values of the nibble have a member, so any
 * four-bit input maps to a defined name.
 */
namespace MeterBusLibrary.Domain
{
    public enum MediumFixedData : byte
    {
        Other       = 0b_0000,
        Oil         = 0b_0001,
        Electricity = 0b_0010,
        Gas         = 0b_0011,
        Heat        = 0b_0100,
        Steam       = 0b_0101,
        HotWater    = 0b_0110,
        Water       = 0b_0111,
        HCA         = 0b_1000, // heat cost allocator
        /// <summary>
        /// The values 9 and 15 name no medium and fall on these reserved members.
        /// </summary>
        Reserved    = 0b_1001,
        Gas2        = 0b_1010,
        Hea2        = 0b_1011,
        HotWater2   = 0b_1100,
        Water2      = 0b_1101,
        HCA2        = 0b_1110,
        Reserved2   = 0b_1111
    }
}
