/*
 * Wraps a serial client in a panel of port, baud, parity, data-bit and stop-bit boxes, and
 * switches between connected and disconnected with one button. The host calls ControlInit first so
 * the boxes have values, then the button runs OpenCloseCom, which builds a SerialClientNative from
 * the box texts, connects or disconnects it, and starts a background watcher that polls IsOpen.
 * The watcher marshals back to the UI thread when the link drops, resetting the controls and
 * reloading port names. SendDataByByteCommand is the single send path; the Modbus helpers turn a
 * hex command string into bytes with a CRC, send them through it and check the reply with
 * RTU.RevCheck.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MeterConnection;
using Protocol_Tool;
using static Protocol_Tool.Modbus;
using SerialPortPackage;
using SYS_Tools;
using static SYS_Tools.DH_Tools;

namespace Com_ComTools
{

    public partial class ComControlTransverse : UserControl
    {
        /// <summary>
        /// Read by the watcher thread every 10 ms, so it must stay cheap and must not touch any
        /// control.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // There is no client until the first Connect click, so a fresh control reports
                // closed.
                if (_SerialClient == null)
                {
                    return false;
                }
                else
                {
                    return _SerialClient.isConnected;
                }
            }
        }

        /// <summary>
        /// Returns whatever the port box shows, which is empty until ControlInit has filled the
        /// list and a port is selected.
        /// </summary>
        public string Control_Com => cmbPort.Text;

        /// <summary>
        /// Names the look ChangeOpenBtn applies: OPEN disables the settings and shows Connected,
        /// CLOSE shows Disconnected.
        /// </summary>
        private enum OpenBtnState
        {
            OPEN = 1,
            CLOSE
        }

        /// <summary>
        /// Replaced with a new instance on every successful open so the current box values always
        /// take effect.
        /// </summary>
        private SerialClientNative _SerialClient = null;
        /// <summary>
        /// Shared by every watcher thread; set to true just before a watcher starts, and the loop
        /// ends once it reads false.
        /// </summary>
        private bool watchKeepRunning = false;

        public ComControlTransverse()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Subscribers present at the moment a port opens are copied onto the client, because
        /// delegates combine by value; handlers added later reach the client only after the next
        /// open.
        /// </summary>
        public event Action<byte[]> DataReceived;
        /// <summary>
        /// Raised after Connect returns, with the selected port name.
        /// </summary>
        public event Action<string> OpenCom;

        #region 初始化串口部分
        /// <summary>
        /// Set by SetCmbBaudAndLock; while true, ChangeOpenBtn(CLOSE) leaves the four format boxes
        /// disabled.
        /// </summary>
        private bool Locked = false;

        /// <summary>
        /// 这个方法需要放到窗体的load中去，
        /// 如果是独立的com模块，也可以放在用户控件的load即可
        ///
        /// 放在load方法中的功能是加载串口参数,并置初始值
        /// </summary>  
        public void ControlInit()
        {
            //串口参数初始参数
            PortNameInit();
            //波特率
            cmbBaud.SelectedIndex = 5;
            //数据位
            cmbData.SelectedIndex = 0;
            //校验
            cmbCheck.SelectedIndex = 0;
            //停止位
            cmbStop.SelectedIndex = 0;
        }

        /// <summary>
        /// port Name 初始化
        /// </summary>
        private void PortNameInit()
        {
            //串口号
            SerialPortHelper.SetPortNameValues(cmbPort.Items);
        }
        #endregion

        #region 打开或者关闭串口

        /// <summary>
        /// 打开关闭com
        /// </summary>
        private void OpenCloseCom()
        {
            // Checked before the try so an empty selection only warns and never creates a client.
            if (cmbPort.Text.Equals(""))
            {
                MsgShow.Warning("Please select a port!");
                return;
            }
            try
            {
                if (_SerialClient == null)
                {
                    // Only the first click builds the client here, to read isConnected;
                    // OpenComPort replaces it with a fresh one anyway.
                    _SerialClient = new SerialClientNative(cmbPort.Text, cmbBaud.Text, cmbCheck.Text, cmbData.Text, cmbStop.Text);
                }

                if (_SerialClient.isConnected)
                {
                    // Locks the settings before disconnecting, so a failed disconnect leaves the
                    // panel in the connected look.
                    ChangeOpenBtn(OpenBtnState.OPEN);
                    // Clears the flag first so the running watcher exits instead of reporting the
                    // intentional close as a lost link.
                    watchKeepRunning = false;
                    if (CloseComPort())
                    {
                        ChangeOpenBtn(OpenBtnState.CLOSE);
                        return;
                    }
                    // Reached only when CloseComPort returned false, so the link is still up and
                    // monitoring resumes.
                    watchKeepRunning = true;
                    watchThread = new Thread(WatchPortState);
                    watchThread.IsBackground = true;
                    watchThread.Start();
                }
                else
                {
                    // Resets the look first so a failed open leaves the settings editable.
                    ChangeOpenBtn(OpenBtnState.CLOSE);
                    if (OpenComPort()) ChangeOpenBtn(OpenBtnState.OPEN); else return;
                    if (watchThread != null)
                    {
                        // Waiting 20 ms gives an earlier watcher time to leave its loop before a
                        // new one starts.
                        watchKeepRunning = false;
                        Thread.Sleep(20);
                    }
                    // Starts only after a successful open, so the watcher reports only a real drop.
                    watchKeepRunning = true;
                    watchThread = new Thread(WatchPortState);
                    // A background thread does not keep the process alive after the main form
                    // closes.
                    watchThread.IsBackground = true;
                    watchThread.Start();
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the user sees only a short message.
                ConsoleControl.CCLog(ex.ToString().Trim(), false);
                MsgShow.Error("Connection failed");
            }
        }

        private void WatchPortState()
        {
            while (true)
            {
                if (!watchKeepRunning) return;
                if (!IsOpen)
                {
                    // Checked again so a close requested between the two tests is not reported as
                    // a drop.
                    if (!watchKeepRunning) return;
                    MsgShow.Warning("Communication disconnected");
                    // Controls belong to the UI thread, so the reset runs through Invoke rather
                    // than from this worker thread.
                    this.Invoke(new Action(() =>
                    {
                        ChangeOpenBtn(OpenBtnState.CLOSE);
                        PortNameInit();
                    }));
                    // One-shot: after one reported drop the thread ends and a new one starts only
                    // on the next button click.
                    break;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// 关闭com
        /// </summary>
        private bool CloseComPort()
        {
            try
            {
                string err = "";
                // Any message DisConnect writes to err is ignored; only an exception makes this
                // return false.
                _SerialClient.DisConnect(ref err);

                return true;
            }
            catch (Exception ex)
            {
                File_Operations.Log(ex.ToString(), "error");
                MsgShow.Error("Disconnect Failed");
                return false;
            }
        }

        /// <summary>
        /// 打开com
        /// </summary>
        /// <returns>是否成功打开</returns>
        private bool OpenComPort()
        {
            try
            {
                // An empty or blank string means every box has a selection.
                string errorMsg = chkComPortParam();
                if (!"".Equals(errorMsg.Trim()))
                {
                    MsgShow.Warning(errorMsg);
                    return false;
                }

                string err = "";
                if (_SerialClient != null)
                {
                    // Drops the old connection first so the port is not held twice when the new
                    // client opens it.
                    _SerialClient.DisConnect(ref err);
                }
                // Reads the box texts now, so settings changed since the last open are used.
                _SerialClient = new SerialClientNative(cmbPort.Text, cmbBaud.Text, cmbCheck.Text, cmbData.Text, cmbStop.Text);
                if (DataReceived != null)
                {
                    //将DataReceived事件载入的方法直接给串口对象
                    _SerialClient.DataReceived += DataReceived;
                }
                // Waits up to 1000 ms; a port that does not open fails as an exception does, with
                // the message Connect reports in err.
                if (!_SerialClient.Connect(ref err, 1000)) throw new Exception(err);
                if (OpenCom != null)
                {
                    // SelectedItem is non-null here because chkComPortParam already required an
                    // index other than -1.
                    OpenCom(cmbPort.SelectedItem.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                ConsoleControl.CCLog(ex.Message, false);
                MsgShow.Error("Connect failed 01");
                return false;
            }
        }

        /// <summary>
        /// 检查串口配置的参数是否合法
        /// </summary>
        /// <returns>非空字符串为有错误，可以根据返回值提示用户</returns>
        private string chkComPortParam()
        {
            // Returns the same text for every box, so the message does not say which box is unset.
            string strErr = "Parameter error";
            if (cmbPort.SelectedIndex == -1)
            {
                return strErr;
            }

            if (cmbBaud.SelectedIndex == -1)
            {
                return strErr;
            }

            if (cmbData.SelectedIndex == -1)
            {
                return strErr;
            }

            if (cmbCheck.SelectedIndex == -1)
            {
                return strErr;
            }

            if (cmbStop.SelectedIndex == -1)
            {
                return strErr;
            }

            return "";
        }

        /// <summary>
        /// 状态栏设置
        /// </summary>
        /// <param name="state">opreatestate>(打开，关闭)</param>
        private void ChangeOpenBtn(OpenBtnState state)
        {
            // In the connected state nothing about the port may change, including the port list
            // via Refresh.
            if (state == OpenBtnState.OPEN)//打开
            {
                //串口参数
                cmbPort.Enabled = false;
                cmbStop.Enabled = false;
                cmbBaud.Enabled = false;
                cmbCheck.Enabled = false;
                cmbData.Enabled = false;
                btnRefresh.Enabled = false;
                //串口打开按钮状态
                lblSerialStat.Text = "Connected";
                lblSerialStat.ForeColor = Color.Green;
                btnOpenSerial.Text = "Disconnect";
                btnOpenSerial.BackColor = Color.ForestGreen;
            }
            else if (state == OpenBtnState.CLOSE)
            {
                //串口参数
                cmbPort.Enabled = true;
                btnRefresh.Enabled = true;
                if (Locked == false)
                {
                    cmbStop.Enabled = true;
                    cmbBaud.Enabled = true;
                    cmbCheck.Enabled = true;
                    cmbData.Enabled = true;
                }
                //串口打开按钮状态
                lblSerialStat.Text = "Disconnected";
                lblSerialStat.ForeColor = Color.FromArgb(0, 0, 0);
                btnOpenSerial.Text = "Connect";
                // Parses "DD" three times, giving RGB(221, 221, 221) as the idle button colour.
                btnOpenSerial.BackColor = Color.FromArgb(int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber), int.Parse("DD", System.Globalization.NumberStyles.HexNumber));
            }
        }
        #endregion

        #region 发送数据

        /// <summary>
        /// Returns the reply bytes from the client, or null when not connected, when sendBuf is
        /// null or empty, or on any exception.
        /// </summary>
        public byte[] SendDataByByteCommand(byte[] sendBuf, int timeout = 1000)
        {
            try
            {
                // Before the first open there is no client, which counts as not connected.
                if (_SerialClient == null || !_SerialClient.isConnected)
                {
                    MsgShow.Warning("Not connected");
                    return null;
                }

                if (sendBuf == null || sendBuf.Length == 0)
                {
                    return null;
                }
                string err = "";
                // timeout is passed straight to the client; the Modbus helpers use 800 ms by
                // default.
                return _SerialClient.SendData(sendBuf, ref err, timeout);
            }
            catch (Exception ex)
            {
                ConsoleControl.CCLog(ex.ToString(), false);
                MsgShow.Error("ConnectError");
                return null;
            }
        }
        #endregion

        #region public Method
        /// <summary>
        /// 设置串口通信协议串口
        /// </summary>
        /// <param name="comstr"></param>
        /// <returns></returns>
        public bool SetCom(string comstr)
        {
            // A name not in the list selects nothing and returns false.
            if (cmbPort.Items.Contains(comstr))
            {
                cmbPort.SelectedItem = comstr;
            }
            return cmbPort.Items.Contains(comstr);
        }

        /// <summary>
        /// 设置波特率，限制波特率到几个选项中，并锁定串口控件不可操作
        /// 不合法参数可能会引发异常操作
        /// </summary>
        /// <param name="BaudList">不为空的波特率</param>
        /// <param name="selected">不为空的选中波特率，但不要求选中波特率一定要在list中</param>
        /// <returns></returns>
        public bool SetCmbBaudAndLock(List<string> BaudList, string selected, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                cmbBaud.Items.Clear();
                var resultSelected = false;
                // Keeps only entries found in ComBasic.BasicBaudList; a skipped entry sets
                // errorMsg but does not make the method return false.
                foreach (var item in BaudList)
                {
                    if (!ComBasic.BasicBaudList.Contains(item))
                    {
                        errorMsg = "NotInPresetRange";
                        continue;
                    }
                    else
                    {
                        if (selected == item)
                            resultSelected = true;
                    }
                    cmbBaud.Items.Add(item);
                }
                // Example: BaudList {"9600", "X"} with selected "19200", where "X" is not in
                // BasicBaudList, keeps only 9600, sets NotInPresetRange, and selects index 0,
                // 9600.
                if (!resultSelected)
                {
                    // If no entry was kept this throws ArgumentOutOfRangeException, and the catch
                    // returns false with its message.
                    cmbBaud.SelectedIndex = 0;
                }
                else
                {
                    cmbBaud.SelectedItem = selected;
                }
                Locked = true;

                // The port box is left enabled, so the port can still be chosen while the serial
                // format stays fixed.
                cmbBaud.Enabled = false;
                cmbCheck.Enabled = false;
                cmbData.Enabled = false;
                cmbStop.Enabled = false;
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 设置波特率，限制波特率到几个选项中
        /// 不合法参数可能会引发异常操作
        /// </summary>
        /// <param name="BaudList">不为空的波特率</param>
        /// <param name="selected">不为空的选中波特率，但不要求选中波特率一定要在list中</param>
        /// <returns></returns>
        public bool SetCmbBaud(List<string> BaudList, string selected, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                cmbBaud.Items.Clear();
                var resultSelected = false;
                // Same filtering and selection as SetCmbBaudAndLock, but Locked and the other
                // boxes are left unchanged.
                foreach (var item in BaudList)
                {
                    if (!ComBasic.BasicBaudList.Contains(item))
                    {
                        errorMsg = "NotInPresetRange";
                        continue;
                    }
                    else
                    {
                        if (selected == item)
                            resultSelected = true;
                    }
                    cmbBaud.Items.Add(item);
                }
                if (!resultSelected)
                {
                    cmbBaud.SelectedIndex = 0;
                }
                else
                {
                    cmbBaud.SelectedItem = selected;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
        #endregion

        #region 事件

        private void btnOpenSerial_Click(object sender, EventArgs e)
        {
            OpenCloseCom();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Port names are reloaded only while disconnected, since the port box is disabled in
            // the connected state.
            ConsoleControl.CCLog("Refresh", false);
            if (_SerialClient != null && _SerialClient.isConnected)
            {
                MsgShow.Warning("Error，Connection not broken");
            }
            else PortNameInit();
        }
        #endregion
        #region 工具

        /// <summary>
        /// 发送16进制进行CRC ModBus传输
        /// </summary>
        /// <param name="Command">Modebus 命令字，不包含CRC 校验</param>
        /// <param name="CommandWithCRCStr"></param>
        /// <param name="revStr"></param>
        /// <param name="errorMsg"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public bool SendMessageModbusWithHex(string Command, ref string CommandWithCRCStr, ref string revStr,
            ref string errorMsg, int timeOut = 800)
        {
            try
            {

                // FormatCommand_16 runs twice on the command before the CRC is added.
                var formatAdd = (StrHandling.FormatCommand_16(Command));
                var rwFormat= (StrHandling.FormatCommand_16(formatAdd));

                var sendBuf = RTU.AddCRC(rwFormat);
                // Filled in before the null check, so the caller gets the hex text of the bytes
                // sent, CRC included.
                CommandWithCRCStr = StrHandling.ConvertByteToString_16(sendBuf, 0);
                if (sendBuf == null)
                {
                    errorMsg = "CommandError";
                    revStr = string.Empty;
                    return false;
                }

                // Goes through SendDataByByteCommand, so its warnings and its null on failure
                // apply here too.
                var revBuf = SendDataByByteCommand(sendBuf, timeOut);
                if (revBuf == null)
                {
                    errorMsg = "revError";
                    revStr = string.Empty;
                    return false;
                }

                // revStr is handed back to the caller with header and CRC still in place.
                revStr = StrHandling.ConvertByteToString_16(revBuf, 0);
                var revStrList = new List<string>(revStr.Split(' '));
                // Any errorMsg RevCheck sets is replaced with CheckError when the check fails.
                var chk = RTU.RevCheck(sendBuf, revBuf, out errorMsg, true, true);

                // An empty reply string also counts as a failed check.
                if (revStr.Length == 0 || !chk)
                {
                    errorMsg = "CheckError";
                    return false;
                }

                // A reply that splits into fewer than five tokens makes RemoveRange throw, which
                // ends in SendError.
                revStrList.RemoveRange(0, 3);//删除头
                revStrList.RemoveRange(revStrList.Count - 2, 2);//删除CRC
                return true;
            }
            catch (Exception ex)
            {
                // The exception text goes only to the log; the caller sees the fixed code.
                errorMsg = "SendError";
                File_Operations.Log(ex.Message );
                return false;
            }
        }

        /// <summary>
        /// Same flow as SendMessageModbusWithHex with a fixed 800 ms timeout, false as RevCheck's
        /// first flag, and no empty-reply test.
        /// </summary>
        public bool SendMessageModbusWithHexWithoutCRCChek(string Command, ref string CommandWithCRCStr, ref string revStr,
            ref string errorMsg)
        {
            try
            {
                
                var formatAdd = (StrHandling.FormatCommand_16(Command));
                var rwFormat = (StrHandling.FormatCommand_16(formatAdd));

                var sendBuf = RTU.AddCRC(rwFormat);
                CommandWithCRCStr = StrHandling.ConvertByteToString_16(sendBuf, 0);
                if (sendBuf == null)
                {
                    errorMsg = "CommandError";
                    revStr = string.Empty;
                    return false;
                }

                var revBuf = SendDataByByteCommand(sendBuf, 800);
                if (revBuf == null)
                {
                    errorMsg = "revError";
                    revStr = string.Empty;
                    return false;
                }

                revStr = StrHandling.ConvertByteToString_16(revBuf, 0);
                var revStrList = new List<string>(revStr.Split(' '));
                // Only the first flag differs from the checked variant; the result still decides
                // CheckError.
                var chk = RTU.RevCheck(sendBuf, revBuf, out errorMsg, false, true);

                if (!chk)
                {
                    errorMsg = "CheckError";
                    return false;
                }

                // As above, a reply of fewer than five tokens throws here and returns SendError.
                revStrList.RemoveRange(0, 3); //删除头
                revStrList.RemoveRange(revStrList.Count - 2, 2); //删除CRC
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = "SendError";
                File_Operations.Log(ex.Message);
                return false;
            }
        }

        #endregion
    }
}
