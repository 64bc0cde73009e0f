/*
 * Serial settings shared by the connection clients: enumerations of baud rates and data bit
 * counts, plus a lookup of the gap allowed between received bytes for each common baud rate.
 */
using System.Collections.Generic;

namespace MeterConnection
{
    internal class CBasic
    {
        public enum BaudRates
        {
            BR_75 = 75,
            BR_110 = 110,
            BR_150 = 150,
            BR_300 = 300,
            BR_600 = 600,
            BR_1200 = 1200,
            BR_2400 = 2400,
            BR_4800 = 4800,
            BR_9600 = 9600,
            BR_14400 = 14400,
            BR_19200 = 19200,
            BR_28800 = 28800,
            BR_38400 = 38400,
            BR_56000 = 56000,
            BR_57600 = 57600,
            BR_115200 = 115200,
            BR_128000 = 128000,
            BR_230400 = 230400,
            BR_256000 = 256000

        }


        /// <summary>
        /// 数据位；有5、6、7、8
        /// </summary>
        public enum DataBits
        {
            Five = 5,
            Six = 6,
            Sevent = 7,
            Eight = 8
        }
        /// <summary>
        /// 字节与字节间的间隔超时时间
        /// </summary>
        internal static Dictionary<int, int> ByteToByteTimeout = new Dictionary<int, int>()
        {
            {115200,25},{57600,30},{38400,40},{19200,50},{9600,70},{4800,100},{2400,200},{1200,300},{600,800},{300,1400}
        };
    }
}
