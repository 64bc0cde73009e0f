/*
 * Runs a System.IO.Ports.SerialPort for SerialClient, ComModel and ComControl. The settings are
 * held in properties and copied onto the port by ActionSeted. Open starts a background loop that
 * reads what arrives (Mono never raises SerialPort.DataReceived): bytes that arrive while a waiting
 * send is collecting its reply belong to that send, all others are gathered and raised through
 * DataReceived in one piece once the line has been quiet for the baud's gap, as a waiting send ends
 * its reply.
 */
using MeterConnection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace SerialPortPackage
{
    public class SerialPortHelper
    {
        private SerialPort serialPort = new SerialPort();

        public string PortName { get; set; } = "COM1";
        public BaudRates BaudRate { get; set; } = BaudRates.BR_9600;
        public Parity Parity { get; set; } = Parity.None;
        public DataBits DataBits { get; set; } = DataBits.Eight;
        public StopBits StopBits { get; set; } = StopBits.One;
        public bool IsOpen => serialPort.IsOpen;

        /// <summary>
        /// 收到的数据块（不属于等待中的发送的数据）
        /// </summary>
        public event Action<List<byte>> DataReceived;

        private Thread readThread;
        private bool reading = false;
        private object revLocker = new object();
        private object sendLocker = new object();
        /// <summary>
        /// True while a waiting send collects its reply into revBuffer.
        /// </summary>
        private bool collecting = false;
        private List<byte> revBuffer = new List<byte>();
        private DateTime lastRev = DateTime.MinValue;
        /// <summary>
        /// Bytes no waiting send collects, until the line is quiet.
        /// </summary>
        private List<byte> pending = new List<byte>();
        private DateTime lastPending = DateTime.MinValue;

        /// <summary>
        /// 将设置应用到串口
        /// </summary>
        public bool ActionSeted()
        {
            serialPort.PortName = PortName;
            serialPort.BaudRate = (int)BaudRate;
            serialPort.Parity = Parity;
            serialPort.DataBits = (int)DataBits;
            serialPort.StopBits = StopBits;
            return true;
        }

        public void Open()
        {
            serialPort.Open();
            // Bytes left on the line from before the open belong to no one.
            serialPort.DiscardInBuffer();
            reading = true;
            readThread = new Thread(ReadLoop);
            readThread.IsBackground = true;
            readThread.Start(serialPort);
        }

        public void Close()
        {
            reading = false;
            if (readThread != null && readThread != Thread.CurrentThread)
            {
                readThread.Join(500);
            }
            serialPort.Close();
        }

        private void ReadLoop(object obj)
        {
            SerialPort port = (SerialPort)obj;
            while (reading)
            {
                try
                {
                    int count = port.BytesToRead;
                    if (count == 0)
                    {
                        CBasic.ByteToByteTimeout.TryGetValue((int)BaudRate, out int byteTimeout);
                        if (pending.Count > 0 && (DateTime.Now - lastPending).TotalMilliseconds > byteTimeout)
                        {
                            List<byte> piece = pending;
                            pending = new List<byte>();
                            DataReceived?.Invoke(piece);
                        }
                        Thread.Sleep(2);
                        continue;
                    }
                    byte[] buf = new byte[count];
                    int len = port.Read(buf, 0, count);
                    if (len < count) Array.Resize(ref buf, len);
                    List<byte> chunk = new List<byte>(buf);
                    lock (revLocker)
                    {
                        if (collecting)
                        {
                            revBuffer.AddRange(chunk);
                            lastRev = DateTime.Now;
                            continue;
                        }
                    }
                    pending.AddRange(chunk);
                    lastPending = DateTime.Now;
                }
                catch (Exception)
                {
                    if (!port.IsOpen) return;
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>
        /// 只发送，不等待返回
        /// </summary>
        public bool sendCommandToSerial(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// 发送并等待返回：收到数据后线路静默超过该波特率的字节间隔即结束。
        /// status: 1 收到返回，0 超时未收到（返回null）
        /// </summary>
        public byte[] sendCommandToSerial(byte[] data, ref byte status, int timeout)
        {
            lock (sendLocker)
            {
                CBasic.ByteToByteTimeout.TryGetValue((int)BaudRate, out int byteTimeout);
                lock (revLocker)
                {
                    revBuffer.Clear();
                    collecting = true;
                }
                try
                {
                    serialPort.Write(data, 0, data.Length);
                    DateTime start = DateTime.Now;
                    while (true)
                    {
                        Thread.Sleep(2);
                        lock (revLocker)
                        {
                            if (revBuffer.Count > 0)
                            {
                                if ((DateTime.Now - lastRev).TotalMilliseconds > byteTimeout)
                                {
                                    status = 1;
                                    return revBuffer.ToArray();
                                }
                            }
                            else if ((DateTime.Now - start).TotalMilliseconds >= timeout)
                            {
                                status = 0;
                                return null;
                            }
                        }
                    }
                }
                finally
                {
                    lock (revLocker)
                    {
                        collecting = false;
                    }
                }
            }
        }

        /// <summary>
        /// 清空列表并填入串口名称
        /// </summary>
        public static void SetPortNameValues(IList list)
        {
            list.Clear();
            foreach (string name in SerialPort.GetPortNames())
            {
                list.Add(name);
            }
        }
    }
}
