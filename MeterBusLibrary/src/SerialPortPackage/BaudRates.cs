/*
 * Serial line speeds in which each member's value is its rate, so casting to int gives the rate
 * itself, for example 9600 for BR_9600.
 */
namespace SerialPortPackage
{
    public enum BaudRates
    {
        BR_75   =      75,
        BR_110  =     110,
        BR_150  =     150,
        BR_300  =     300,
        BR_600  =     600,
        BR_1200 =    1200,
        BR_2400 =    2400,
        BR_4800 =    4800,
        BR_9600 =    9600,
        BR_14400 =  14400,
        BR_19200 =  19200,
        BR_28800 =  28800,
        BR_38400 =  38400,
        BR_56000 =  56000,
        BR_57600 =  57600,
        BR_115200 = 115200,
        BR_128000 = 128000,
        BR_230400 = 230400,
        BR_256000 = 256000
    }
}
