/*
 * Wraps a SerialPortHelper for callers that work with hex text. ControlInit wires received chunks
 * to a string event and fills a port-name list, and OpenComPort applies the settings and opens the
 * port. The Modbus-style send methods format a hex command, append a CRC, exchange it and check
 * the reply. Whether a send waits for its reply depends on DataReceived at the time of the call:
 * with no subscriber the helper waits and returns the reply, and with one the bytes are only
 * written and replies arrive through the event.
 */
using SerialPortPackage;
using SYS_Tools;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;


namespace SerialPortPackage
{
    public class ComModel
    {
        SerialPortHelper comPort = new SerialPortHelper();
        public bool IsOpen=>comPort.IsOpen;
        /// <summary>
        /// 收到Rev的事件
        /// </summary>
        public event Action<string> DataReceived;


        public event Action<string> OpenCom;
        /// <summary>
        /// SerialReceive
        /// </summary>
        public void ControlInit(IList obj)
        {
            // The handler is attached only if DataReceived already has a subscriber when this
            // runs, so callers must subscribe first; subscribers added later are never fed by the
            // port.
            if (DataReceived != null)
            {
                comPort.DataReceived += datapool =>
                {
                    // The loop body always returns on its first pass: each chunk is converted to
                    // hex text, an empty string is dropped, and anything else is raised once.
                    while (true)
                    {
                        var rev = DH_Tools.StrHandling.ConvertByteToString_16(datapool.ToArray(), 0);
                        if (rev.Length == 0)
                        {
                            return;
                        }
                        DataReceived(rev);
                        return;
                    }
                };
            }
            PortNameInit(obj);
        }
        private void PortNameInit(IList obj)
        {
            SerialPortHelper.SetPortNameValues(obj);
        }


        /// <summary>
        /// Parse failures are logged and returned through errorMsg, and settings applied before the
        /// failing one stay in place.
        /// </summary>
        private bool SetBase(string name, string baud, string par, string dBits, string sBits, ref string errorMsg)
        {
            try
            {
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
        public bool OpenComPort(string ComName, string Baud, string Check, string Data, string Stop, ref string errorMsg)
        {
            try
            {
                var rev = SetBase(ComName, Baud, Check, Data, Stop, ref errorMsg);
                if (!rev)
                {
                    errorMsg = "InitFails";
                    return false;
                }
                // The port is opened only after every setting has parsed. An open failure is
                // logged to the console in full and reported as Connect failed 01.
                comPort.Open();
                OpenCom?.Invoke( ComName);
                return true;
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.ToString(), false, ConsoleType.Info);
                errorMsg = "Connect failed 01";
                return false;
            }
        }

        public bool CloseComPort(ref string errorMsg)
        {
            try
            {
                // Close failures return the full exception text, stack trace included.
                comPort.Close();
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.ToString();
                return false;
            }
        }
        private bool SendDataNoWait(byte[] sendBuf)
        {
            try
            {
                if (sendBuf == null) return false;
                var result = comPort.sendCommandToSerial(sendBuf);
                return result;
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.Message, false, ConsoleType.Info);
                return false;
            }
        }
        public byte[] SendDataByByteCommand(byte[] sendBuf, int timeout = 800)
        {
            try
            {
                if (!comPort.IsOpen)
                {
                    return null;
                }
                if (sendBuf == null || sendBuf.Length == 0)
                {
                    return null;
                }
                // With no DataReceived subscriber at call time, the helper waits up to timeout for
                // the reply and returns it, or null.
                if (DataReceived == null)
                {
                    var rev = SendData(sendBuf, timeout);
                    return rev;
                }

                // With a subscriber, the command is only written, and any reply is delivered
                // through DataReceived.
                if (!SendDataNoWait(sendBuf))
                {
                    return null;
                }
                return new byte[10];
            }
            catch (Exception ex)
            {
                DH_Tools.ConsoleControl.CCLog(ex.ToString(), false, ConsoleType.Info);
                return null;
            }
        }

        private byte[] SendData(byte[] sendBuf, int timeout = 1000)
        {
            if (sendBuf == null) return null;
            byte status = 0;
            // status is passed for the helper to fill and is not inspected; the reply or null is
            // returned unchanged.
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

        /// <summary>
        /// 将十六进制数字符串与CRC校验封装为需要发送的命令数组，此为指定使用格式
        /// 增加模块切换格式控制
        /// </summary>
        /// <param name="Command">命令无CRC</param>
        /// <param name="CommandWithCRCStr">命令</param>
        /// <param name="revStr">返回值</param>
        /// <returns>是否收到返回值，是否CRC校验正确</returns>
        public bool SendMessageModbusWithHex(string Command, ref string CommandWithCRCStr, ref string revStr, ref string errorMsg, int timeOut = 800)
        {
            try
            {
                //除去空字符，当缓冲池有接收数据时，将其更改
                var formattedOnce = SYS_Tools.DH_Tools.StrHandling.FormatCommand_16(Command);
                // FormatCommand_16 is applied twice, the second pass taking the first pass's
                // output.
                var formattedCommand = SYS_Tools.DH_Tools.StrHandling.FormatCommand_16(formattedOnce);

                //数据指令转为16进制，并增加校验
                byte[] sendData = Protocol_Tool.Modbus.RTU.AddCRC(formattedCommand);
                // AddCRC has turned the formatted hex text into bytes with the CRC appended;
                // CommandWithCRCStr echoes them as hex for the caller before the null check below.
                CommandWithCRCStr = DH_Tools.StrHandling.ConvertByteToString_16(sendData, 0);
                if (sendData == null)
                {
                    errorMsg = "CommandError";
                    revStr = string.Empty;
                    return false;
                }
                // The caller's timeOut is forwarded, but whether this call waits for the reply
                // still depends on DataReceived.
                var revBytes = SendDataByByteCommand(sendData, timeOut);
                if (revBytes == null)
                {
                    errorMsg = "revError";
                    revStr = string.Empty;
                    return false;
                }
                revStr = DH_Tools.StrHandling.ConvertByteToString_16(revBytes, 0);
                var sptList = new List<string>(revStr.Split(' '));

                // RevCheck compares the reply with the request and writes its own errorMsg. On
                // failure, or on an empty reply, that message is replaced by CheckError, while on
                // success errorMsg keeps what RevCheck wrote.
                var checkPassed = Protocol_Tool.Modbus.RTU.RevCheck(sendData, revBytes, out errorMsg, true, true);
                if (revStr.Length == 0 || !checkPassed)
                {
                    errorMsg = "CheckError";
                    return false;
                }
                // Drops the first three and last two hex tokens; e.g. 01 03 02 00 0A 38 43 leaves
                // 00 0A. A reply of fewer than five tokens makes RemoveRange throw, and the catch
                // reports that as SendError plus the message.
                sptList.RemoveRange(0, 3);
                sptList.RemoveRange(sptList.Count - 2, 2);
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = "SendError" + ex.Message;
                return false;
            }
        }


        /// <summary>
        /// 将十六进制数字符串与CRC校验封装为需要发送的命令数组，此为指定使用格式
        /// 增加模块切换格式控制
        /// 无CRC校验
        /// </summary>
        /// <param name="Command">命令无CRC</param>
        /// <param name="CommandWithCRCStr">命令</param>
        /// <param name="revStr">返回值</param>
        /// <returns>是否收到返回值，是否CRC校验正确</returns>
        public bool SendMessageModbusWithHexWithoutCRCCheck(string Command, ref string CommandWithCRCStr, ref string revStr, ref string errorMsg)
        {
            try
            {
                //除去空字符，当缓冲池有接收数据时，将其更改
                var formattedOnce = SYS_Tools.DH_Tools.StrHandling.FormatCommand_16(Command);
                var formattedCommand = SYS_Tools.DH_Tools.StrHandling.FormatCommand_16(formattedOnce);

                //数据指令转为16进制，并增加校验
                byte[] sendData = Protocol_Tool.Modbus.RTU.AddCRC(formattedCommand);
                CommandWithCRCStr = DH_Tools.StrHandling.ConvertByteToString_16(sendData, 0);
                if (sendData == null)
                {
                    errorMsg = "CommandError";
                    revStr = string.Empty;
                    return false;
                }
                // No timeout is passed here, so SendDataByByteCommand's default of 800 applies.
                var revBytes = SendDataByByteCommand(sendData);
                if (revBytes == null)
                {
                    errorMsg = "revError";
                    revStr = string.Empty;
                    return false;
                }
                revStr = DH_Tools.StrHandling.ConvertByteToString_16(revBytes, 0);
                var sptList = new List<string>(revStr.Split(' '));

                // The fourth argument is false here, where SendMessageModbusWithHex passes true,
                // and an empty reply is not rejected separately.
                var checkPassed = Protocol_Tool.Modbus.RTU.RevCheck(sendData, revBytes, out errorMsg, false, true);
                if (!checkPassed)
                {
                    errorMsg = "CheckError";
                    return false;
                }
                sptList.RemoveRange(0, 3);
                sptList.RemoveRange(sptList.Count - 2, 2);
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the CRC-checked variant, the exception message goes to the file log, and
                // errorMsg carries only SendError.
                errorMsg = "SendError";
                SYS_Tools.File_Operations.Log(ex.Message);
                return false;
            }
        }
    }

}
