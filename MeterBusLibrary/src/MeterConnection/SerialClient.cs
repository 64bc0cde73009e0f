/*
 * Drives a serial instrument through a SerialPortHelper. The constructor parses the port settings
 * and subscribes to the helper's receive event, which copies each incoming chunk both to
 * DataReceived listeners and into revOne, the single slot that ReadData polls and empties. Connect
 * opens the port and starts a background watcher thread. The watcher polls the port state every 50
 * ms and raises Disconnected once when the port closes, and DisConnect closes the port and clears
 * the flag that stops it. SendData hands the bytes to the helper and returns the reply the helper
 * waits for, while SendDataNoWait only writes.
 */
using SerialPortPackage;
using SYS_Tools;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace MeterConnection
{
    public class SerialClient : IMeterConnection
    {
        SerialPortHelper comPort = new SerialPortHelper();
        public bool isConnected => comPort.IsOpen;

        /// <summary>
        /// 按位读取到的接收的串口信息
        /// </summary>
        byte[] revTemp { get; set; }
        /// <summary>
        /// 收到Rev的事件
        /// </summary>
        private event Action<byte[]> _dataReceived;
        /// <summary>
        /// Removing before adding means a handler subscribed twice is still called only once per
        /// chunk.
        /// </summary>
        public event Action<byte[]> DataReceived
        {
            add
            {
                _dataReceived -= value;
                _dataReceived += value;
            }
            remove { _dataReceived -= value; }
        }

        Thread watchThread = null;
        private event Action _disconnected;
        /// <summary>
        /// 连接断开的事件
        /// </summary>
        public event Action Disconnected
        {
            // The same remove-then-add rule applies here, so repeated subscriptions never multiply
            // Disconnected calls.
            add
            {
                _disconnected -= value;
                _disconnected += value;
            }
            remove { _disconnected -= value; }
        }



        public bool Connect(ref string errorMsg, int timeOut = 1000)
        {
            try
            {
                // The port is opened first, so a failure to open returns false with the exception
                // message and starts no watcher.
                comPort.Open();
                OpenCom?.Invoke(comPort.PortName);
                // A previous watcher checks its flag every 50 ms, so clearing the flag and
                // sleeping 100 ms lets it see false and return before the new thread sets the flag
                // back to true; without the pause both watchers could keep running.
                if (watchThread != null)
                {
                    watchKeepRunning = false;
                    Thread.Sleep(100);
                }
                watchThread = new Thread(WatchPortState);
                // The thread is marked as background so the watcher never keeps the process alive
                // after the application exits.
                watchThread.IsBackground = true;
                watchThread.Start();
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
        //监听线程看门狗
        bool watchKeepRunning = false;
        /// <summary>
        /// 串口连接的监听线程
        /// </summary>
        private void WatchPortState()
        {
            watchKeepRunning = true;
            // The loop exits silently when the flag is cleared; otherwise the first poll that
            // finds the port closed raises Disconnected once and ends the thread, so a new Connect
            // is needed to watch again.
            while (true)
            {
                if (!watchKeepRunning) return;
                if (!isConnected)
                {
                    if (!watchKeepRunning) return;
                    _disconnected?.Invoke();
                    return;
                }
                Thread.Sleep(50);
            }
        }

        public bool DisConnect(ref string errorMsg)
        {
            try
            {
                // The watcher flag is cleared before closing, so the watcher does not take this
                // close for a lost port; when closing throws, false is returned with the full
                // exception text, stack trace included.
                watchKeepRunning = false;
                comPort.Close();
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.ToString();
                return false;
            }
        }
        int byteTimeout = 100;



        byte[] tempCache = new byte[0];
        byte[] revOne { get; set; } = new byte[0];
        object revOneLocker = new object();
        object tempLocker = new object();
        /// <summary>
        /// This is the public request-reply entry. It returns null when the port is closed, the
        /// buffer is null or empty, no reply arrives within timeOut, or an exception occurs;
        /// errorMsg is written only if an exception escapes to this method.
        /// </summary>
        public byte[] SendData(byte[] sendBuff, ref string errorMsg, int timeOut = 1000)
        {
            try
            {
                return SendDataByByteCommand(sendBuff, timeOut);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// 串口仪器连接
        /// </summary>
        /// <param name="name">逻辑串口名称</param>
        /// <param name="baud">波特率</param>
        /// <param name="par">奇偶校验</param>
        /// <param name="dBits">数据位</param>
        /// <param name="sBits">停止位</param>
        public SerialClient(string name, string baud, string par, string dBits, string sBits)
        {
            try
            {
                var errorMsg = "";
                // SetBase only logs setting errors, so the object is still built with whatever
                // settings were applied before the failing parse.
                SetBase(name, baud, par, dBits, sBits, ref errorMsg);
                // TryGetValue writes 0 into byteTimeout when the baud rate is not in the table,
                // e.g. 56000, replacing the field's initial 100; ControlInit then leaves it at 0.
                CBasic.ByteToByteTimeout.TryGetValue((int)comPort.BaudRate, out byteTimeout);
                ControlInit();
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.Message, false, ConsoleType.Info);
            }
        }
        SYS_Tools.DebounceDispatcher debounceDispatcher = new DebounceDispatcher();
        private bool ControlInit()
        {
            if (CBasic.ByteToByteTimeout.ContainsKey((int)comPort.BaudRate))
            {
                byteTimeout = CBasic.ByteToByteTimeout[(int)comPort.BaudRate];
            }
            // Each chunk is copied twice: one array goes to DataReceived listeners and a separate
            // one lands in revOne, so a listener that edits its array cannot change what ReadData
            // returns.
            comPort.DataReceived += datapool =>
            {
                //重新定义byte[]数组并拷贝
                byte[] data_pool = new byte[datapool.ToArray().Length];
                Array.Copy(datapool.ToArray(), data_pool, datapool.ToArray().Length);
                _dataReceived?.Invoke(data_pool); 
                // revOne holds only the latest chunk; a chunk not yet taken by ReadData is
                // replaced, not appended.
                lock (revOneLocker)
                {
                    revOne = new byte[datapool.ToArray().Length];
                    Array.Copy(datapool.ToArray(), revOne, datapool.ToArray().Length);
                }
            };
            return true;
        }

        /// <param name="obj">使用方服务特有的ComboBox组！</param>
        public void PortNameInit(System.Collections.IList obj)
        {
            // Fills the caller's list, for example a ComboBox item collection, with the port names
            // the helper reports.
            SerialPortHelper.SetPortNameValues(obj);
        }

        /// <summary>
        /// 打开串口的基础设置
        /// </summary>
        private bool SetBase(string name, string baud, string par, string dBits, string sBits, ref string errorMsg)
        {
            try
            {
                // Enum.Parse accepts either a member name or a numeric string, so 9600 and a name
                // such as None both parse; an unknown name throws and is reported through
                // errorMsg.
                comPort.PortName = name;
                comPort.BaudRate = (BaudRates)Enum.Parse(typeof(BaudRates), baud);
                comPort.Parity = (Parity)Enum.Parse(typeof(Parity), par);
                comPort.DataBits = (DataBits)Enum.Parse(typeof(DataBits), dBits);
                comPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), sBits);
                comPort.ActionSeted();
                return true;
            }
            catch (Exception ex)
            {
                DH_Tools.Log(ex.Message, "error");
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 建立连接
        /// </summary>
        private bool OpenComPort(string ComName, string Baud, string Check, string Data, string Stop, ref string errorMsg)
        {
            try
            {
                // Settings are applied before opening. A settings failure returns InitFails and
                // leaves the port closed, while an open failure is logged in full and reported as
                // the generic Connect failed 01.
                var rev = SetBase(ComName, Baud, Check, Data, Stop, ref errorMsg);
                if (!rev)
                {
                    errorMsg = "InitFails";
                    return false;
                }
                comPort.Open();
                OpenCom?.Invoke(ComName);
                return true;
            }
            catch (Exception ex)
            {
                DH_Tools.Log(ex.ToString(), "error");
                errorMsg = "Connect failed 01";
                return false;
            }
        }
        private byte[] SendDataByByteCommand(byte[] sendBuf, int timeout = 800)
        {
            try
            {
                // Both reception flags are reset before every exchange, even when the checks below
                // then return null.
                RevOnce = false;
                RevEnd = false;
                if (!comPort.IsOpen)
                {
                    return null;
                }
                if (sendBuf == null || sendBuf.Length == 0)
                {
                    return null;
                }
                // With two arguments this call binds to the private SendData(byte[], int)
                // overload, which waits in the helper for the reply, not to the public overload
                // taking errorMsg.
                return SendData(sendBuf, timeout);
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.ToString(), false, ConsoleType.Info);
                throw;
            }
        }

        public bool SendDataNoWait(byte[] sendBuf, ref string errorMsg)
        {
            try
            {
                if (sendBuf == null) return false;
                // revOne is emptied too, so a later ReadData returns no chunk that arrived before
                // this write.
                revTemp = null;
                lock (revOneLocker) revOne = new byte[0];
                var result = comPort.sendCommandToSerial(sendBuf);
                return result;
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.Message, false, ConsoleType.Info);
                return false;
            }
        }


        private bool RevOnce = false;
        private bool RevEnd = false;
        /// <summary>
        /// Polls revOne about every millisecond and returns the first non-empty chunk, copying it
        /// out and resetting the slot to empty. With Timeout 1000 the loop gives up once more than
        /// 1000 ms have passed and returns null; errorMsg is never written.
        /// </summary>
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {
            try
            {
                System.DateTime dStart = System.DateTime.Now;
                while (true)
                {
                    if ((System.DateTime.Now - dStart).TotalMilliseconds > Timeout)
                    {
                        break;
                    }
                    lock (revOneLocker)
                    {
                        if (revOne != null && revOne.Length > 0)
                        {
                            byte[] rev = new byte[revOne.Length];
                            Array.Copy(revOne, rev, revOne.Length);
                            revOne = new byte[0];
                            return rev;
                        }
                    }
                    Thread.Sleep(1);
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public event Action<string> OpenCom;


        int fd = 0;
        byte[] SendData(byte[] sendBuf, int timeout = 1000)
        {
            if (sendBuf == null) return null;
            byte status = 0;
            // status is passed by reference for the helper to fill and is not inspected here; the
            // reply array, or null when the helper gets none within timeout, is returned
            // unchanged.
            byte[] rev = comPort.sendCommandToSerial(sendBuf, ref status, timeout);

            if (rev != null)
            {
                return rev;
            }
            else
            {
                return null;
            }
        }
        object sendOnce = new object();
        int sendRound = 0;
    }

}
