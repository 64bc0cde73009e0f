/*
 * Runs a System.IO.Ports serial port as an IMeterConnection. Static helpers fill UI lists with the
 * port names and with the baud, data-bit, parity and stop-bit choices that the constructors
 * accept. The settings are held in fields and copied onto the port only by Connect. SendData sets
 * SingleQuery so the port's DataReceived handler leaves incoming bytes alone, writes after
 * discarding both buffers, then lets ReadData gather bytes until the line has been silent longer
 * than the per-baud gap from CBasic.ByteToByteTimeout. Outside a SendData call, incoming bytes are
 * read in the event handler and raised through DataReceived.
 */
using static Protocol_Tool.Modbus;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace MeterConnection
{
    public class SerialClientNative : IMeterConnection
    {
        /// <summary>
        /// BoundEvents replaces this in both constructors, and the port that is used is the one
        /// created there, with the handlers attached.
        /// </summary>
        private SerialPort comPort = new SerialPort();
        private string portName = "COM1";
        private SerialPortPackage.BaudRates baudRate = SerialPortPackage.BaudRates.BR_9600;
        private Parity parity = Parity.None;
        private StopBits stopBits = StopBits.One;
        private SerialPortPackage.DataBits dataBits = SerialPortPackage.DataBits.Eight;
        /// <summary>
        /// True only during SendData. It stops the port's DataReceived handler from taking bytes
        /// that ReadData is waiting for.
        /// </summary>
        private bool SingleQuery = false;

        /// <summary>
        /// Clears the list first; if listing the ports throws, the list stays empty.
        /// </summary>
        public static void SetPortNameValues(IList obj)
        {
            obj.Clear();
            try
            {
                string[] str = SerialPort.GetPortNames();
                foreach (string s in str)
                {
                    obj.Add(s);
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Adds each BaudRates value as its numeric string, which Enum.Parse in the string
        /// constructor maps back to the same value.
        /// </summary>
        public static void SetBauRateValues(IList obj)
        {
            obj.Clear();
            foreach (var t in Enum.GetValues(typeof(SerialPortPackage.BaudRates)))
            {
                obj.Add(((int)t).ToString());
            }
        }

        public static void SetDataBitsValues(IList obj)
        {
            obj.Clear();
            foreach (var t in Enum.GetValues(typeof(SerialPortPackage.DataBits)))
            {
                obj.Add(((int)t).ToString());
            }
        }

        public static void SetParityValues(IList obj)
        {
            obj.Clear();
            // Parity and StopBits are listed by name, which Enum.Parse also accepts. The list
            // includes StopBits.None, which SerialPort rejects when Connect applies it.
            foreach (string str in Enum.GetNames(typeof(Parity)))
            {
                obj.Add(str);
            }
        }

        public static void SetStopBitValues(IList obj)
        {
            obj.Clear();
            foreach (string str in Enum.GetNames(typeof(StopBits)))
            {
                obj.Add(str);
            }
        }


        public event Action<byte[]> DataReceived;

        public event SerialErrorReceivedEventHandler ErrorReceived;

        /// <summary>
        /// The setters only change the fields. An open port keeps its old settings until Connect
        /// copies the new ones across.
        /// </summary>
        public string PortName
        {
            get { return this.portName; }
            set { this.portName = value; }
        }

        public SerialPortPackage.BaudRates BaudRate
        {
            get { return this.baudRate; }
            set { this.baudRate = value; }
        }

        public Parity Parity
        {
            get
            {
                return this.parity;
            }
            set
            {
                this.parity = value;
            }
        }

        public SerialPortPackage.DataBits DataBits
        {
            get { return this.dataBits; }
            set { dataBits = value; }
        }

        public StopBits StopBits
        {
            get
            {
                return this.stopBits;
            }
            set
            {
                this.stopBits = value;
            }
        }


        public SerialClientNative(string name, SerialPortPackage.BaudRates baud, Parity par, SerialPortPackage.DataBits dBits, StopBits sBits)
        {
            this.portName = name;
            this.baudRate = baud;
            this.parity = par;
            this.dataBits = dBits;
            this.stopBits = sBits;
            BoundEvents();
        }

        /// <summary>
        /// Each string must be a name or numeric value of its enum, as the Set…Values helpers
        /// produce. Anything else makes Enum.Parse throw out of the constructor.
        /// </summary>
        public SerialClientNative(string name, string baud, string par, string dBits, string sBits)
        {
            this.portName = name;
            this.baudRate = (SerialPortPackage.BaudRates)Enum.Parse(typeof(SerialPortPackage.BaudRates), baud);
            this.parity = (Parity)Enum.Parse(typeof(Parity), par);
            this.dataBits = (SerialPortPackage.DataBits)Enum.Parse(typeof(SerialPortPackage.DataBits), dBits);
            this.stopBits = (StopBits)Enum.Parse(typeof(StopBits), sBits);
            BoundEvents();
        }

        /// <summary>
        /// Sets a 1 s read and write timeout and a 4096-byte read buffer before any connect.
        /// SendData later overwrites WriteTimeout with its own timeout.
        /// </summary>
        private void BoundEvents()
        {
            comPort = new SerialPort();
            comPort.ReadTimeout = 1000;
            comPort.WriteTimeout = 1000;
            comPort.ReadBufferSize = 4096;
            comPort.DataReceived += comPort_DataReceived;
            comPort.ErrorReceived += comPort_ErrorReceived;
        }

        private void comPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (ErrorReceived != null)
            {
                ErrorReceived(sender, e);
            }
        }

        /// <summary>
        /// Runs on a SerialPort worker thread. Bytes are taken here only while a subscriber exists;
        /// with none they stay in the driver buffer until ReadData reads them or the next Write
        /// discards them.
        /// </summary>
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (comPort.IsOpen) // listening
            {
                if (SingleQuery)
                {
                    return;
                }

                if (DataReceived != null)
                {
                    List<byte> buffer = new List<byte>();
                    // Drains what has arrived so far, so a message split across events is raised
                    // as several chunks; it stops once SendData sets SingleQuery, leaving the reply
                    // to ReadData.
                    while (!SingleQuery && comPort.BytesToRead > 0)
                    {
                        var temp = (byte)comPort.ReadByte();
                        buffer.Add(temp);
                    }
                    if(buffer.Count>0)DataReceived(buffer.ToArray());
                }
            }
            else
            {
                Console.WriteLine("请打开某个串口", "Error");
            }
        }

        public bool isConnected
        {
            get
            {
                if (this.comPort == null)
                {
                    return false;
                }

                return this.comPort.IsOpen;
            }
        }

        /// <summary>
        /// Closes an open port first so the new settings take effect, then reopens it. It returns
        /// false with the exception text if any setting or Open throws.
        /// </summary>
        public bool Connect(ref string errorMsg, int timeout = 1000)
        {
            try
            {
                if (comPort.IsOpen)
                    comPort.Close();

                comPort.PortName = portName;
                comPort.BaudRate = (int)baudRate;
                comPort.Parity = parity;
                comPort.DataBits = (int)dataBits;
                comPort.StopBits = stopBits;


                this.comPort.Open();
                return this.comPort.IsOpen;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        public bool DisConnect(ref string errorMsg)
        {
            try
            {
                if (comPort.IsOpen)
                    comPort.Close();

                // Also true when the port was never open.
                return !comPort.IsOpen;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets SingleQuery, writes after clearing the buffers, waits 2 ms, then collects the reply
        /// with ReadData. The finally clears SingleQuery so later unsolicited data reaches
        /// DataReceived again. An exception returns an empty array, while a ReadData timeout
        /// returns null.
        /// </summary>
        public byte[] SendData(byte[] data, ref string errorMsg, int Timeout = 1000)
        {
            try
            {
                comPort.WriteTimeout = Timeout;

                SingleQuery = true;
                Write(data);
                Thread.Sleep(2);
                var rev = ReadData(ref errorMsg, Timeout);
                return rev;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return new byte[] { };
            }
            finally
            {
                SingleQuery = false;
            }
        }

        /// <summary>
        /// Leaves SingleQuery unset, so any reply is delivered through DataReceived.
        /// </summary>
        public bool SendDataNoWait(byte[] sendBuff, ref string errorMsg)
        {
            try
            {
                Write(sendBuff);
                return true;

            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Timeout limits the silence before the first byte, and because LastMoment moves with
        /// every chunk, any later silence too. A frame ends once bytes have arrived and none follow
        /// for longer than the per-baud gap. With Timeout 1000 and a 20 ms gap, chunks at 40 ms and
        /// 55 ms followed by nothing come back together at about 76 ms; no bytes for 1000 ms gives
        /// null.
        /// </summary>
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {

            try
            {
                var LastMoment = DateTime.Now;
                byte[] revbuff = new byte[] { };
                DateTime endrevTime = DateTime.MinValue;

                // A baud rate missing from the table leaves the gap at zero, so the first poll
                // with no new data ends the frame.
                CBasic.ByteToByteTimeout.TryGetValue((int)baudRate, out var timeoutperbyte);

                while (true)
                {
                    if (comPort.BytesToRead > 0)
                    {
                        byte[] temp = new byte[comPort.BytesToRead];
                        comPort.Read(temp, 0, temp.Length);
                        LastMoment = DateTime.Now;
                        endrevTime = DateTime.Now;
                        revbuff = ByteHandling.AddBytes(revbuff, temp);
                    }

                    if ((DateTime.Now - LastMoment).TotalMilliseconds >= Timeout)
                    {
                        //读取时间：Timeout(MB:500|8F:200)

                        return null;
                    }


                    if ((endrevTime != DateTime.MinValue && (DateTime.Now - endrevTime).TotalMilliseconds > timeoutperbyte))//修改，每个波特率间隔不同
                    {
                        break;
                    }
                    Thread.Sleep(2);
                }


                return revbuff;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        public void DiscardBuffer()
        {
            comPort.DiscardInBuffer();
            comPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Unlike Write(byte[]), this overload leaves the buffers untouched.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!comPort.IsOpen) comPort.Open();
            comPort.Write(buffer, offset, count);
        }

        /// <summary>
        /// Discards both buffers before each full write so stale input is not read as the reply. If
        /// the port is closed it is opened with its current settings, which before any Connect are
        /// SerialPort's defaults rather than the fields.
        /// </summary>
        public void Write(byte[] buffer)
        {
            if (!comPort.IsOpen) comPort.Open();
            DiscardBuffer();
            comPort.Write(buffer, 0, buffer.Length);
        }


    }
}
