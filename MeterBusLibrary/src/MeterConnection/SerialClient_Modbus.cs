/*
 * Runs a serial port for Modbus RTU exchanges through the IMeterConnection interface, with the
 * same static list helpers and constructors as the plain serial client. Connect copies the held
 * settings onto the port and opens it. SendData suppresses the event handler through SingleQuery,
 * writes with both buffers cleared, and lets ReadData gather bytes. ReadData stops as soon as the
 * data passes CRC.IsCrcOK and RTU.CheckRev_0304, or else when the line has been silent longer than
 * the per-baud gap. Between queries, the event handler always drains the port and forwards a copy
 * of what it read.
 */
using static Protocol_Tool.Modbus;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections;
using System.IO.Ports;
using System.Threading;

namespace MeterConnection
{
    public class SerialClient_Modbus : IMeterConnection
    {
        /// <summary>
        /// BoundEvents replaces this instance in both constructors, and only that later port
        /// carries the event handlers.
        /// </summary>
        private SerialPort comPort = new SerialPort();
        private string portName = "COM1";
        private SerialPortPackage.BaudRates baudRate = SerialPortPackage.BaudRates.BR_9600;
        private Parity parity = Parity.None;
        private StopBits stopBits = StopBits.One;
        private SerialPortPackage.DataBits dataBits = SerialPortPackage.DataBits.Eight;
        /// <summary>
        /// Raised only for the length of SendData, so the event handler returns without reading and
        /// the reply stays for ReadData.
        /// </summary>
        private bool SingleQuery = false;

        /// <summary>
        /// The list is cleared before enumeration, so a failure leaves it empty.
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
        /// Numeric strings from here parse back to the same BaudRates value in the string
        /// constructor.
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
            // Names are listed, matching what Enum.Parse expects. StopBits.None is included, but
            // the port setter rejects it during Connect.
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

        public string PortName
        {
            get { return this.portName; }
            set { this.portName = value; }
        }

        /// <summary>
        /// Changes here reach the port only on the next Connect.
        /// </summary>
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


        public SerialClient_Modbus(string name, SerialPortPackage.BaudRates baud, Parity par, SerialPortPackage.DataBits dBits, StopBits sBits)
        {
            this.portName = name;
            this.baudRate = baud;
            this.parity = par;
            this.dataBits = dBits;
            this.stopBits = sBits;
            BoundEvents();
        }

        /// <summary>
        /// Invalid strings make Enum.Parse throw from the constructor; values taken from the
        /// Set…Values lists parse cleanly.
        /// </summary>
        public SerialClient_Modbus(string name, string baud, string par, string dBits, string sBits)
        {
            this.portName = name;
            this.baudRate = (SerialPortPackage.BaudRates)Enum.Parse(typeof(SerialPortPackage.BaudRates), baud);
            this.parity = (Parity)Enum.Parse(typeof(Parity), par);
            this.dataBits = (SerialPortPackage.DataBits)Enum.Parse(typeof(SerialPortPackage.DataBits), dBits);
            this.stopBits = (StopBits)Enum.Parse(typeof(StopBits), sBits);
            BoundEvents();
        }

        /// <summary>
        /// Read and write timeouts start at 1 s; SendData replaces WriteTimeout with the caller's
        /// timeout on every query.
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
        /// Unlike the plain client, this reads the available bytes even with no subscriber, so
        /// unsolicited data is consumed and then dropped. Subscribers get a copy, so they never
        /// share the read array.
        /// </summary>
        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (comPort.IsOpen) // listening
            {
                if (SingleQuery)
                {
                    return;
                }

                byte[] temp = new byte[comPort.BytesToRead];
                comPort.Read(temp, 0, temp.Length);
                if (DataReceived != null)
                {
                    byte[] buffer = ByteHandling.CopyBuffer(temp);
                    DataReceived(buffer);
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
        /// A reconnect closes the port first so the new settings apply, and any exception from the
        /// settings or Open ends in false with its message.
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

                return !comPort.IsOpen;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// SingleQuery is reset in finally whatever happens. A thrown exception yields an empty
        /// array, while a ReadData timeout yields null.
        /// </summary>
        public byte[] SendData(byte[] data, ref string errorMsg, int Timeout = 1000)
        {
            try
            {
                this.comPort.WriteTimeout = Timeout;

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
        /// The reply, if any, reaches callers through DataReceived because SingleQuery stays false.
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
        /// Accumulates chunks and ends in one of three ways: a buffer that passes both Modbus
        /// checks returns at once, silence past the per-baud gap returns what has arrived, and
        /// Timeout without new bytes returns null. A complete response therefore needs no idle gap,
        /// while an invalid or exception frame ends only on the gap.
        /// </summary>
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {

            try
            {
                var LastMoment = DateTime.Now;
                byte[] revbuff = new byte[] { };
                DateTime endrevTime = DateTime.MinValue;


                // A baud rate missing from the table leaves the gap at zero: no gap is known, so
                // only a reply that passes both checks, or Timeout, ends the frame.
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

                        // Both checks run on the whole buffer so far, so a frame split across
                        // several reads is recognised once its last byte arrives.
                        if (Protocol_Tool.Modbus.CRC.IsCrcOK(revbuff) && Protocol_Tool.Modbus.RTU.CheckRev_0304(revbuff))
                        {
                            break;
                        }
                    }

                    if ((DateTime.Now - LastMoment).TotalMilliseconds >= Timeout)
                    {
                        //读取时间：Timeout(MB:500|8F:200)

                        return null;
                    }


                    // Reached only when the buffer has not yet passed the checks. With a 20 ms
                    // gap, a partial frame followed by 25 ms of silence is returned as it is.
                    if ((timeoutperbyte > 0 && endrevTime != DateTime.MinValue && (DateTime.Now - endrevTime).TotalMilliseconds > timeoutperbyte))//修改，每个波特率间隔不同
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
        /// Unlike the single-argument overload, this one leaves the buffers untouched.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!comPort.IsOpen) comPort.Open();
            comPort.Write(buffer, offset, count);
        }

        /// <summary>
        /// Clearing both buffers first keeps earlier bytes out of the reply. A closed port is
        /// opened with whatever settings it holds, which before Connect are not the fields.
        /// </summary>
        public void Write(byte[] buffer)
        {
            if (!comPort.IsOpen) comPort.Open();
            DiscardBuffer();
            comPort.Write(buffer, 0, buffer.Length);
        }


    }
}
