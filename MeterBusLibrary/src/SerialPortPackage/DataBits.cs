/*
 * Data bits per serial character, where each value is its bit count.
 */
namespace SerialPortPackage
{
    public enum DataBits
    {
        Five = 5,
        Six = 6,
        Sevent = 7,
        Eight = 8
    }
}
