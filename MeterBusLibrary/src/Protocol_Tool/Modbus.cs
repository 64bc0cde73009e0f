/*
 * Builds Modbus read commands as hex text or bytes, appends and verifies the Modbus CRC-16, checks
 * a meter's reply against the request, and decodes reply data into named readings. A request
 * usually goes from BuildModbus_16Command or BuildModbus_16CommandByHexAndInt to AddCRC for RTU,
 * or to TCP.CommandBuilder, which adds a TCP header and no CRC. The reply is then judged by
 * RevCheck or TCP.CheckRev and decoded by the Analysis classes. RTU.Analysis keeps a static,
 * process-wide registry of measuring-point templates keyed by ID and by command text.
 * ReadRTUAnalysisFromTxT must fill that registry before AnalysisData can match any command. The
 * TCP helpers strip the six-byte header and then reuse the RTU code.
 */
using SYS_Tools;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Protocol_Tool
{
    /// <summary>
    /// Outer holder for the nested RTU, CRC and TCP helpers; its own members are the error codes
    /// and the Chinese texts that the command builders return through errorMessage.
    /// </summary>
    public class Modbus
    {
        /// <summary>
        /// 错误码
        /// </summary>
        private enum ErrorCode
        {
            /// <summary>
            /// The command builders report CommandError, NotHex and RegisterCodeError through
            /// TranslateErrorCode; the values are private, so only their texts reach callers.
            /// </summary>
            NoError, // 没错误
            CountError, // 数量错误
            NotHex, // 非16进制字符串
            FunctionCodeError, // 功能码异常
            RegisterCodeError, // 寄存器配置错误
            CommandError, // 指令错误
        }
        /// <summary>
        /// 把错误码对应的错误信息翻译成中文
        /// </summary>
        /// <param name="error">错误码</param>
        /// <returns>根据错误码返回对应的错误信息(中文)</returns>
        private static string TranslateErrorCode(ErrorCode error)
        {
            // A code without its own case, NoError included, gets the generic unknown-error text,
            // so the text alone can't tell NoError apart from an unmapped value.
            switch (error)
            {
                case ErrorCode.CountError: return "数量错误";
                case ErrorCode.NotHex: return "非16进制字符串";
                case ErrorCode.FunctionCodeError: return "功能码异常";
                case ErrorCode.RegisterCodeError: return "寄存器配置错误";
                case ErrorCode.CommandError: return "指令错误";
                default: return "未知错误";
            }
        }
        /// <summary>
        /// 模块RTU
        /// </summary>
        public class RTU
        {
            /// <summary>
            /// 校验返回数据是否合规
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            public static bool CheckRev_0304(byte[] data)
            {
                // Checks only the shape of a read reply, not its CRC; a null array throws inside
                // the try and yields false.
                try
                {
                    if (data.Length< 5)
                    {
                        return false;
                    }
                    // Only function codes 3 and 4 pass, so a Modbus exception reply, where the
                    // function code has its high bit set (for example 0x83 for 0x03), fails here.
                    if(data[1]!=3 && data[1]!=4)
                    {
                        return false;
                    }
                    // A read reply is address, function code, byte count, data and a two-byte CRC,
                    // so its length must be byte count + 5. For example, 01 03 04 11 22 33 44 C1
                    // C2 has a count of 4 and a length of 9.
                    int dataLength=data[2];
                    if(data.Length!= dataLength+5)
                    {
                        return false;
                    }
                    return true;
                }
                catch(Exception ex)
                {
                    return false;
                }
            }
            /// <summary>
            /// 获取有效数据段
            /// </summary>
            /// <param name="rev"></param>
            /// <param name="errorMsg"></param>
            /// <returns></returns>
            public static string GetValidData(string rev, ref string errorMsg )
            {
                try
                {
                    // The split below relies on FormatCommand_16 turning the reply into
                    // space-separated byte tokens, so input with or without spaces gives the same
                    // tokens.
                    rev = StrHandling.FormatCommand_16(rev);
                    List<string> lst= new List<string>(rev.Split(' '));
                    // Five tokens are the header plus the CRC with no data; exactly five tokens
                    // give an empty string with no error message set.
                    if(lst.Count<5)
                    {
                        errorMsg = "DataError";
                        return "";
                    }
                    // Drops the address, function code and byte count at the front and the two CRC
                    // tokens at the end, so 01 03 04 11 22 33 44 C1 C2 becomes 11 22 33 44. The
                    // byte-count value is never compared with what is left.
                    lst.RemoveRange(0, 3);
                    lst.RemoveRange(lst.Count - 2, 2);
                    string res=String.Join(" ", lst.ToArray());
                    return res;
                }
                catch(Exception ex)
                {
                    errorMsg = ex.Message;
                    return "";
                }
            }
            /// <summary>
            /// 获取有效数据
            /// </summary>
            /// <param name="revTotal"></param>
            /// <param name="errorMsg"></param>
            /// <returns></returns>
            public static byte[] GetValidData(byte[] revTotal, ref string errorMsg )
            {
                try
                {
                    // Uses the same slicing on bytes: the data starts at index 3 and the two CRC
                    // bytes are dropped. A 9-byte reply yields 4 bytes and a 5-byte reply yields
                    // an empty array. Null or shorter input returns null without touching
                    // errorMsg.
                    if(revTotal==null || revTotal.Length<5)
                    {
                        return null;
                    }
                    byte[] res = new byte[revTotal.Length - 5];
                    Array.Copy(revTotal, 3, res, 0, revTotal.Length - 5);
                    return res;
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return null;
                }
            }
            /// <summary>
            /// 在modbus简单校验的基础上添加是否去校验功能码
            /// </summary>
            /// <param name="sendBuffer"></param>
            /// <param name="revBuffer"></param>
            /// <param name="checkCRC"></param>
            /// <param name="checkFuncCode"></param>
            /// <returns></returns>
            public static bool RevCheck(byte[] sendBuffer,byte[] revBuffer,out string errorMsg,bool checkCRC=true, bool checkFuncCode = true)
            {
                // errorMsg is always assigned. It stays empty when a function code is matched, but
                // it holds DLL:noFuncCheck when the function check is skipped. Callers must
                // therefore judge success by the return value, not by an empty message.
                errorMsg = "";
                try
                {
                    if (sendBuffer == null || revBuffer == null)
                    {
                        errorMsg= "DLL: BuffEmpty";
                        return false;
                    }
                    if (sendBuffer.Length == 0 || revBuffer.Length == 0)
                    {
                        errorMsg = "DLL: BuffEmpty";
                        return false;
                    }
                    
                    // The CRC is checked before the length test, and IsCrcOK already fails on
                    // fewer than two bytes. TCP.CheckRev passes checkCRC false because its frames
                    // carry no CRC.
                    if (checkCRC && !Modbus.CRC.IsCrcOK(revBuffer))
                    {
                        errorMsg = "DLL: crcError";
                        return false;
                    }
                    // Index 1 is read below, so each buffer needs at least three bytes: address,
                    // function code and one more byte.
                    if (sendBuffer.Length < 3 || revBuffer.Length < 3)
                    {
                        errorMsg = "DLL: lengthError";
                        return false;
                    }

                    // With the function check off, any pair of buffers that got this far is
                    // accepted, whatever their function codes.
                    if (!checkFuncCode)
                    {
                        errorMsg = "DLL:noFuncCheck";
                        return true;
                    }

                 // The request's function code picks the rule. For codes 1 to 6 and 0x10, the
                 // reply must carry the same code, so an exception reply fails with errorMsg left
                 // empty.
                 switch (sendBuffer[1])
                 {
                     case 0x1:
                     case 0x2:
                     case 0x3:
                     case 0x4:
                     case 0x5:
                     case 0x6:
                     case 0x10:
                         {
                             if (sendBuffer[1] == revBuffer[1])
                             {   
                                 return true;
                             }
                             else
                             {   
                                 return false;
                             }
                         }
                     // An 0xAA request is answered with 0x55 in the reply's function position; any
                     // other reply code fails without a message.
                     case 0xAA:
                     {
                         if (revBuffer[1] == 0x55)
                         {   
                                 return true;
                         }
                         else
                         {   
                                   
                             return false;
                         }
                     }
                     // Any other request code fails with DLL: funcError, whatever the reply holds.
                     default:
                     {
                         errorMsg = "DLL: funcError";
                         return false;
                     }
                 }
              }
              catch(Exception ex)
              {
                    // Exceptions are logged to the console and reported only as false; errorMsg
                    // stays empty in that case.
                    ConsoleControl.CCLog(ex.Message);
                        return false;
              }


            }


            /// <summary>
            /// 把16进制字符串转换为float字符串（逆序进入转换函数并计算）
            /// </summary>
            /// <param name="hex"></param>
            /// <returns></returns>
            private static float ConvertHexStrReversToFloat(string hex)
            {
                try
                {
                    // Formats the text and lets HexStrToFloat build the float; its error text is
                    // discarded. Any exception gives 0.0f, so a failed conversion looks the same
                    // as a real zero reading.
                    hex = StrHandling.FormatCommand_16(hex);
                    string errorMsg = "";
                    float res = StrHandling.ConvertWithNum.HexStrToFloat(hex, ref errorMsg);
                    return res;
                }
                catch (Exception ex)
                {
                    return 0.0f ;
                }
            }
            /// <summary>
            /// 0304结果校验（使用循环冗余校验结果）
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool Modbus0304ResultCheck(byte[] sendBuf, byte[] revBuf)
            {
                // Needs a valid CRC on the reply, then compares request and reply through
                // ByteHandling.ByteEquals, passing 2 as its extra argument. The request's own CRC
                // is not checked.
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    return false;
                }
               
                if (!Modbus.CRC.IsCrcOK(revBuf))  //使用循环冗余校验检查返回数据是否合规
                {
                    return false;
                }
                // When the request address is 0, byte 0 of both arrays is set to 0xFF in place, so
                // the address bytes compare equal whatever address the meter answers with. The
                // caller's arrays keep this change.
                if (sendBuf[0] == 0)
                {
                    sendBuf[0] = 0xff;
                    revBuf[0] = 0xff;
                }

                if (ByteHandling.ByteEquals(sendBuf, revBuf, 2))  //比较指令和返回数据  
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// 简单查询模式（使用循环冗余校验校验，使用比较指令和返回前三位的方式分析）
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool ModbusResultCheckSimple(byte[] sendBuf, byte[] revBuf)
            {
                // Puts a CRC check on the reply in front of ModbusResultCheckSimpleWithOutCRC;
                // failures go through Log with the same DLL: texts that RevCheck uses.
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                     Log("DLL: BuffEmpty");
                    return false;
                }

                if (!Modbus.CRC.IsCrcOK(revBuf))  //循环冗余校验
                {
                    Log("DLL: crcError");
                    return false;
                }

                return ModbusResultCheckSimpleWithOutCRC(sendBuf, revBuf);
            }

            private static bool ModbusResultCheckSimpleWithOutCRC(byte[] sendBuf, byte[] revBuf)
            {
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    Log("DLL: BuffEmpty");
                    return false;
                }
                // Accepts when request and reply share function code 3, 4, 5, 6 or 0x10; codes 1
                // and 2, which RevCheck accepts, fail here. There is no length check or catch, so
                // a buffer shorter than two bytes throws to the caller.
                if (sendBuf[1] == 0x3 && revBuf[1] == 0x3) //发送3--接受3正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0x4 && revBuf[1] == 0x4) //发送4--接受4正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0x5 && revBuf[1] == 0x5) //发送5--接受5正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0x6 && revBuf[1] == 0x6) //发送6--接受6正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0x10 && revBuf[1] == 0x10) //发送16--接受16正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0xAA)
                {
                    return ModBusaaReturnCheck(sendBuf, revBuf);
                }
                else
                {
                    ConsoleControl.CCLog("DLL:SimpleCheckError");
                    return false;
                }
            }


            /// <summary>
            /// 简单查询模式（使用循环冗余校验校验，使用比较指令和返回前三位的方式分析）
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool Modbus0304ResultCheckSimple(byte[] sendBuf, byte[] revBuf)
            {
                // A narrower form of the simple check: the reply's CRC must be valid, and the
                // function code must be 3 or 4 on both sides. Addresses and lengths are not
                // compared.
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    return false;
                }

                if (!Modbus.CRC.IsCrcOK(revBuf))  //循环冗余校验
                {
                    return false;
                }
                if (sendBuf[1] == 0x3 && revBuf[1] == 0x3) //发送3--接受3正确
                {
                    return true;
                }
                else if (sendBuf[1] == 0x4 && revBuf[1] == 0x4) //发送4--接受4正确
                {
                    return true;
                }
                return false;

            }

            /// <summary>
            /// aa指令校验
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool ModBusaaReturnCheck(byte[] sendBuf, byte[] revBuf)
            {
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    return false;
                }
                // Unlike the read checks, this also verifies the request's own CRC, so sendBuf
                // must be the full frame with the CRC attached, as AddCRC returns it.
                if (!Modbus.CRC.IsCrcOK(sendBuf) || !Modbus.CRC.IsCrcOK(revBuf))  //循环冗余校验
                {
                    return false;
                }
                if (sendBuf[1] == 0xAA && revBuf[1] == 0x55) //发送0xAA--接受0x55正确
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// modbus05指令校验返回值
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool ModBus05ReturnCheck(byte[] sendBuf, byte[] revBuf)
            {
                // A Modbus function 05 reply, like a 06 reply, echoes the whole request, so the
                // same whole-frame comparison applies.
                return ModBus06ReturnCheck(sendBuf, revBuf);
            }


            /// <summary>
            /// modbus06指令校验返回值
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool ModBus06ReturnCheck(byte[] sendBuf, byte[] revBuf)
            {
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    return false;
                }
                // Both frames must carry valid CRCs here, because their CRC bytes are overwritten
                // just below.
                if (!Modbus.CRC.IsCrcOK(sendBuf) || !Modbus.CRC.IsCrcOK(revBuf))  //使用循环冗余校验检查返回数据是否合规
                {
                    return false;
                }

                if (sendBuf[0] == 0)
                {
                    sendBuf[0] = 0xff;
                    revBuf[0] = 0xff;
                }
                // The last two bytes of each array are set to 0xFF in place, so the comparison
                // covers only the address, function, register and value. For example, 01 06 00 01
                // 00 03 matches an identical echo. After the call, neither array carries a valid
                // CRC, and the caller sees that change.
                sendBuf[sendBuf.Length - 1] = 0xff;
                sendBuf[sendBuf.Length - 2] = 0xff;
                revBuf[revBuf.Length - 1] = 0xff;
                revBuf[revBuf.Length - 2] = 0xff;
                if (ByteHandling.ByteEquals(sendBuf, revBuf))  //比较指令和返回数据  
                {
                    return true;
                }
                return false;
            }


            /// <summary>
            /// modbus10指令校验返回值
            /// </summary>
            /// <param name="sendBuf"></param>
            /// <param name="revBuf"></param>
            /// <returns></returns>
            private static bool ModBus10ReturnCheck(byte[] sendBuf, byte[] revBuf)
            {
                // A 0x10 reply echoes only the address, function code, start address and register
                // count. So only the first six bytes of each frame are copied and compared; the
                // request's byte count and written values are ignored.
                if (sendBuf == null || revBuf == null)//  判断数据区指针非空
                {
                    return false;
                }
                if (!Modbus.CRC.IsCrcOK(sendBuf) || !Modbus.CRC.IsCrcOK(revBuf))  //使用循环冗余校验检查返回数据是否合规
                {
                    return false;
                }
                // This is checked after the CRC test; the six bytes are the header copied below.
                if (sendBuf.Length < 6 || revBuf.Length < 6)
                {
                    return false;
                }
                if (sendBuf[0] == 0)
                {
                    sendBuf[0] = 0xff;
                    revBuf[0] = 0xff;
                }
                byte[] sendHeader = new byte[6];
                byte[] revHeader = new byte[6];
                for (int i = 0; i < 6; i++)
                {
                    sendHeader[i] = sendBuf[i];
                    revHeader[i] = revBuf[i];
                }
                if (ByteHandling.ByteEquals(sendHeader, revHeader))  //比较指令和返回数据  
                {
                    return true;
                }
                return false;
            }
            #region 构建指令
            /// <summary>
            /// 按照modbus_16进制指令构造器生成的字符串和寄存器量数据（2位输入，后面补00)生成标准字符串
            /// </summary>
            /// <param name="meterAdrress">采集器地址</param>
            /// <param name="functionCode">功能码</param>
            /// <param name="registerAmount">寄存器数量（BCD）</param>
            /// <param name="errorMessage">错误结果输出</param>
            /// <returns>如果不成功，返回空，否则返回指令</returns>
            public static string BuildModbus_16Command(string meterAdrress, string functionCode,
                string registerStartAddress, string registerAmount, ref string errorMessage)
            {
                // Start address and register count arrive as BCD text and are turned into 2-byte
                // hex text. An empty result from either conversion means failure, and whatever
                // ConvertBCDStringToHexStr put in errorMessage is replaced by the CommandError
                // text.
                registerStartAddress = StrHandling.ConvertBCDStringToHexStr(registerStartAddress, 2, ref errorMessage);
                registerAmount = StrHandling.ConvertBCDStringToHexStr(registerAmount, 2, ref errorMessage);

                if (registerStartAddress.Length == 0 || registerAmount.Length == 0)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.CommandError);
                    return "";
                }

                // Address and function code are not converted, only required to be hex; their byte
                // count is not checked.
                if (!StrHandling.CheckStringIs_16(meterAdrress))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(registerStartAddress))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(registerAmount))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(functionCode))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                // Each register field must come out as exactly two byte tokens after formatting,
                // such as 00 0A; a one-byte or three-byte field fails with RegisterCodeError.
                if (StrHandling.FormatCommand_16(registerStartAddress).Split(' ').Length != 2)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.RegisterCodeError);
                    return "";
                }
                if (StrHandling.FormatCommand_16(registerAmount).Split(' ').Length != 2)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.RegisterCodeError);
                    return "";
                }

                // The fields are joined without separators and reformatted into one spaced hex
                // command with no CRC; AddCRC or TCP.CommandBuilder must add the framing. For
                // example, 01, 04, 00 00 and 00 50 give 01 04 00 00 00 50.
                StringBuilder sb = new StringBuilder();
                sb.Append(meterAdrress);
                sb.Append(functionCode);
                sb.Append(registerStartAddress);
                sb.Append(registerAmount);
                return StrHandling.FormatCommand_16(sb.ToString());
            }
            /// <summary>
            /// 按照modbus_16进制指令构造器生成的字符串和寄存器量数据（2位输入，后面补00)生成标准字符串
            /// </summary>
            /// <param name="meterAdrress">采集器地址</param>
            /// <param name="functionCode">功能码</param>
            /// <param name="registerAmount">寄存器数量（BCD）</param>
            /// <param name="errorMessage">错误结果输出</param>
            /// <returns>如果不成功，返回空，否则返回指令</returns>
            public static string BuildModbus_16CommandByHexAndInt(string meterAdrress, string functionCode,
                string registerStartAddress, string registerAmount, ref string errorMessage)
            {
                // Only the register count is converted, from decimal text to a 2-byte hex field,
                // while the start address must already be 2-byte hex. Text that fails to parse
                // becomes empty and is refused below as a command error.
                registerAmount = Int32.TryParse(registerAmount, out int amount) ? StrHandling.ConvertIntToString_16(amount, 2) : "";

                if (registerStartAddress.Length == 0 || registerAmount.Length == 0)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.CommandError);
                    return "";
                }

                if (!StrHandling.CheckStringIs_16(meterAdrress))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(registerStartAddress))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(registerAmount))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (!StrHandling.CheckStringIs_16(functionCode))
                {
                    errorMessage = TranslateErrorCode(ErrorCode.NotHex);
                    return "";
                }
                if (StrHandling.FormatCommand_16(registerStartAddress).Split(' ').Length != 2)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.RegisterCodeError);
                    return "";
                }
                if (StrHandling.FormatCommand_16(registerAmount).Split(' ').Length != 2)
                {
                    errorMessage = TranslateErrorCode(ErrorCode.RegisterCodeError);
                    return "";
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(meterAdrress);
                sb.Append(functionCode);
                sb.Append(registerStartAddress);
                sb.Append(registerAmount);
                return StrHandling.FormatCommand_16(sb.ToString());
            }

            private static byte[] GetCommand_ByModbus_16(string sMessage)
            {
                // An empty message is logged and returns null. Text that is not hex after
                // formatting returns null without a log entry. Otherwise
                // Tools.getCommandBuf_Modbus converts the text and appends the CRC.
                StringBuilder sb = new StringBuilder();
                sb.Append(sMessage);
                if (sb.Length == 0)
                {
                    ConsoleControl.CCLog("empty");
                    return null;
                }

                sMessage = StrHandling.FormatCommand_16(sMessage);

                if (!StrHandling.CheckStringIs_16(sMessage))
                {
                    return null;
                }
                byte[] CrcFinalByte = Tools.getCommandBuf_Modbus(sMessage);

                return CrcFinalByte;
            }

            #endregion
            #region 修改指令
            /// <summary>
            /// 使用循环冗余计算对指令增加crc校验
            /// </summary>
            /// <param name="cmd">16进制cmd</param>
            /// <returns></returns>
            public static byte[] AddCRC(string cmd)
            {
                try
                {
                    // Empty text is rejected first. The text is then formatted, checked as hex and
                    // converted to bytes, and the byte overload appends the CRC. Every failure
                    // path returns null, and the text checks and exceptions are logged to the
                    // console.
                    if(cmd?.Length==0)
                    {
                        ConsoleControl.CCLog("empty");
                       return null;
                    }
                    cmd = StrHandling.FormatCommand_16(cmd);
                    if(!StrHandling.CheckStringIs_16(cmd))
                    {
                        ConsoleControl.CCLog("NotHex");
                        return null;
                    }
                    byte[] readBuff;
                    readBuff = StrHandling.ConvertStringToByte_16(cmd, false);
                   return AddCRC(readBuff);
                }
                catch(Exception ex)
                {
                    ConsoleControl.CCLog(ex.Message);
                    return null;
                }
            }
            /// <summary>
            /// 使用循环冗余计算对指令增加crc校验
            /// </summary>
            /// <param name="cmd">16进制cmd</param>
            /// <returns></returns>
            public static byte[] AddCRC(byte[] cmd)
            {
                try
                {
                    // Returns a new array two bytes longer, with the CRC low byte first.
                    // GetCRC16Datas copies the input, so the array passed in is not changed. Null
                    // or empty input returns null.
                    if(cmd==null || cmd.Length==0)
                    {
                        return null;
                    }
                    
                    return CRC.GetCRC16Datas(cmd);
                }
                catch (Exception ex)
                {
                    ConsoleControl.CCLog(ex.Message);
                    return null;
                }
            }
            #endregion
            /// <summary>
            /// modbus 分析器
            /// </summary>
            public class Analysis
            {
                #region 属性
                /// <summary>
                /// 测点ID
                /// </summary>
                public string _AnalysisID { get; set; } = "";
                /// <summary>
                /// Display name; in this file it only appears in the duplicate warning while
                /// loading.
                /// </summary>
                public string _AnalysisName { get; set; } = "";
                /// <summary>
                /// 测点指令
                /// </summary>
                public string _AnalysisCommand { get; set; } = "";
                /// <summary>
                /// 测点解析格式
                /// </summary>
                public string _AnalysisReadFormat { get; set; } = "";
                /// <summary>
                /// Number type for every reading in the template: float, int or uint. The parsers
                /// lower-case it and decode anything else as float.
                /// </summary>
                public string _NumberFormateTpye { get; set; } = "float";
                /// <summary>
                /// Registers per reading, kept as text; each register is two bytes, so 2 means four
                /// bytes per value. The parsers slice by its parsed number but pick int and uint
                /// widths by the exact strings 1, 2 and 3.
                /// </summary>
                public string _NumberOfRegisters { get; set; } = "2";
                /// <summary>
                /// 类实例（UID）存储
                /// </summary>
                public static List<Modbus.RTU.Analysis> _AnalysisList = new List<Modbus.RTU.Analysis>();
                /// <summary>
                /// ID存储标记
                /// </summary>
                public static Dictionary<string, int> _AnalysisIDList = new Dictionary<string, int>();
                /// <summary>
                /// 指令存储标记
                /// </summary>
                public static Dictionary<string, int> _AnalysisCommandList = new Dictionary<string, int>();
                #endregion
                #region 读写
                /// <summary>
                /// 添加一个新的
                /// </summary>
                /// <returns></returns>
                public static bool AddNewAnalysisToList(Analysis an)
                {
                    if (an == null)
                        return false;
                    // The command is formatted before the lookup, so the same command typed with
                    // different spacing counts as a duplicate. A rejected template keeps the
                    // reformatted command.
                    an._AnalysisCommand = StrHandling.FormatCommand_16(an._AnalysisCommand);
                    // A template is added only when both its ID and its command are new. The two
                    // static dictionaries then map them to its index in _AnalysisList. Nothing
                    // here removes entries, so those indices stay valid for the life of the
                    // process.
                    if (!_AnalysisIDList.ContainsKey(an._AnalysisID) && !_AnalysisCommandList.ContainsKey(an._AnalysisCommand))
                    {
                        _AnalysisList.Add(an);
                        _AnalysisIDList.Add(an._AnalysisID, _AnalysisList.Count - 1);
                        _AnalysisCommandList.Add(an._AnalysisCommand, _AnalysisList.Count - 1);
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// The folder is built from the current working directory, not the executable's
                /// folder, so which config file is found depends on where the process was started.
                /// </summary>
                private static string _savePath = Environment.CurrentDirectory + "\\config\\ModbusRTU";
                private static string _saveFileName = "\\ModbusRTU.config";

                /// <summary>
                /// 读取配置文件
                /// </summary>
                /// <returns></returns>
                public static bool ReadRTUAnalysisFromTxT()
                {
                    try
                    {
                        // Each non-empty line of the file is one JSON template. A missing or empty
                        // file still loads the defaults but returns false, so false does not mean
                        // the registry is empty.
                        List<string> strLine = File_Operations.ReadFile(_savePath, _saveFileName);
                        if (strLine == null || strLine.Count == 0)
                        {
                            DefaultAnalysis();
                            return false;
                        }

                        foreach (var deviceStr in strLine)
                        {
                            if (deviceStr.Length == 0)
                            {
                                continue;
                            }

                            // A line that fails to parse is logged by ConvertFromJsonStr and
                            // skipped.
                            Analysis analysis = ConvertFromJsonStr(deviceStr);
                            if (analysis == null)
                            {
                                continue;
                            }
                            bool result = AddNewAnalysisToList(analysis);
                            if (!result)
                            {
                                // A clashing line only raises a warning and loading continues.
                                // Because the static registry is never cleared, calling this
                                // method a second time warns about every line.
                                MsgShow.Warning(analysis._AnalysisName + ":" + analysis._AnalysisCommand + "已存在相同指令");
                            }
                        }
                        // Defaults are merged after the file, so a file entry that shares a
                        // default's ID or command takes its place. DefaultAnalysis rewrites the
                        // file if any default was missing.
                        DefaultAnalysis();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        File_Operations.Log(ex.ToString());
                        return false;
                    }
                }

                private static bool DefaultAnalysis()
                {
                    try
                    {
                        bool needSave = false;
                        // Six built-in templates in the same one-line JSON form as the file. Their
                        // commands leave out the meter address because AnalysisData strips the
                        // address from the request before the lookup. An empty name in a read
                        // format, as in UAve,,IAve, keeps a slot: the parsers skip the name but
                        // still step past its bytes.
                        List<string> defaultAn = new List<string>()
                        {"{\"_AnalysisID\":\"202212050929207899\",\"_AnalysisName\":\"多功能参数 50\",\"_AnalysisCommand\":\"04 00 00 00 50\",\"_AnalysisReadFormat\":\"U1,U2,U3,I1,I2,I3,P1,P2,P3,S1,S2,S3,Q1,Q2,Q3,PF1,PF2,PF3,Ang1,Ang2,Ang3,UAve,,IAve,ISum,,PT,,ST,,QT,PFT,,AngT,,Fn,\"}",
                               "{\"_AnalysisID\":\"202212050929208349\",\"_AnalysisName\":\"多功能参数2\",\"_AnalysisCommand\":\"04 00 C8 00 06\",\"_AnalysisReadFormat\":\"U1,U2,U3\"}" ,
                               "{\"_AnalysisID\":\"202212170929207899\",\"_AnalysisName\":\"电量累加1\",\"_AnalysisCommand\":\"04 00 48 00 0C\",\"_AnalysisReadFormat\":\"ImportkWh,ExportkWh,ImportkVArh,ExportkVArh,kVAh,Ah\"}",
                               "{\"_AnalysisID\":\"202212170929207900\",\"_AnalysisName\":\"电量累加2\",\"_AnalysisCommand\":\"04 01 56 00 28\",\"_AnalysisReadFormat\":\"Totalkwh,Totalkvarh,L1ImportkWh,L2ImportkWh,L3ImportkWh,L1ExportkWh,L2ExportkWh,L3ExportkWh,L1TotalkWh,L2TotalkWh,L3TotalkWh,L1ImportkVArh,L2ImportkVArh,L3ImportkVArh,L1ExportkVArh,L2ExportkVArh,L3ExportkVArh,L1TotalkVArh,L2TotalkVArh,L3TotalkVArh\"}",
                               "{\"_AnalysisID\":\"202212290929207899\",\"_AnalysisName\":\"需量1\",\"_AnalysisCommand\":\"04 00 54 00 0C\",\"_AnalysisReadFormat\":\"TotalPowerDemand,MaxPowerDemand,ImportPowerDemand,ImportMaxPowerDemand,ExportPowerDemand,ExportMaxPowerDemand\"}",
                               "{\"_AnalysisID\":\"202212300929207899\",\"_AnalysisName\":\"需量2\",\"_AnalysisCommand\":\"04 01 02 00 0C\",\"_AnalysisReadFormat\":\"L1CurrentDema,L2CurrentDema,L3CurrentDema,L1CurrentMaxDema,L2CurrentMaxDema,L3CurrentMaxDema\"}"
                                 };
                        foreach (var deviceStr in defaultAn)
                        {
                            Analysis analysis = ConvertFromJsonStr(deviceStr);
                            if (analysis == null)
                            {
                                continue;
                            }
                            bool result = AddNewAnalysisToList(analysis);
                            if (result)
                                needSave = true;
                        }
                        // The file is rewritten only when at least one default was new; on a first
                        // run with no file, this is what creates it.
                        if (needSave)
                        {
                            SaveAnalysisToTxT();
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        File_Operations.Log(ex.Message, "error");
                        return false;
                    }
                }
                /// <summary>
                /// 保存到文件
                /// </summary>
                /// <returns></returns>
                public static bool SaveAnalysisToTxT()
                {
                    // The backup and temp steps must both succeed before the file is written. An
                    // empty registry then returns false without writing anything.
                    if (!File_Operations.BackUpFile(_savePath, _saveFileName))
                    {
                        return false;
                    }
                    if (!File_Operations.TempFile(_savePath, _saveFileName))
                    {
                        return false;
                    }
                    if (_AnalysisList.Count == 0)
                    {
                        return false;
                    }
                    try
                    {
                        // Each template becomes one JSON line through SaveConfigToFile. An
                        // exception calls TempFileRecovery and returns false; success calls
                        // ClearTempFile.
                        foreach (var item in _AnalysisList)
                        {
                            string row = ConvertIntoStr(item);
                            File_Operations.SaveConfigToFile(row, _savePath, _saveFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        File_Operations.TempFileRecovery(_savePath, _saveFileName);
                        File_Operations.Log(ex.ToString(), "error");
                        return false;
                    }

                    File_Operations.ClearTempFile(_savePath, _saveFileName);

                    return true;
                }


                /// <summary>
                /// 把类对象转换为字符串
                /// </summary>
                /// <param name="cpm"></param>
                /// <returns></returns>
                private static string ConvertIntoStr(Analysis cpm)
                {
                    // Writes one JSON object per template, the same line format that
                    // ConvertFromJsonStr reads back.
                    return JsonConvertHelper.JsonHelper.ToJson(cpm);
                }

                /// <summary>
                /// 从一行字符串中解析设备信息
                /// </summary>
                /// <param name="jsonstr"></param>
                /// <returns></returns>
                private static Analysis ConvertFromJsonStr(string jsonstr)
                {
                    try
                    {
                         // Any parse exception is logged and becomes null, which both loaders
                         // skip.
                         return JsonConvertHelper.JsonHelper.ToObj<Modbus.RTU.Analysis >(jsonstr);
                    }
                    catch (Exception ex)
                    {
                        File_Operations.Log(ex.ToString(), "error");
                        return null;
                    }

                }

                #endregion

                #region 解析

                /// <summary>
                /// 通过指令字符串解析返回数据
                /// </summary>
                /// <param name="SendStr"></param>
                /// <param name="revStr"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisData(string SendStr, string revStr, ref string errorMsg)
                {
                    // revStr is split without formatting, so it must already be
                    // single-space-separated hex tokens. A reply shorter than four characters
                    // returns null with no message; one of fewer than five tokens (header and CRC)
                    // returns null with DataError.
                    if (revStr.Length < 4)
                    {
                        return null;
                    }
                    //移除后几位
                    List<string> stList = new List<string>(revStr.Split(' '));
                    //   9 2 2aa 1c 61 a 71 ... ff f 7c ce 
                    SendStr = SendStr.Remove(0, 2);//移除功能码
                    SendStr = StrHandling.FormatCommand_16(SendStr);
                    if (!_AnalysisCommandList.ContainsKey(SendStr))
                    {
                        errorMsg = "读取指令不在设置范围内";
                        return null;
                    }
                    int index = _AnalysisCommandList[SendStr];  //获取配置指数
                    //获取返回解析模板、解析指令
                    if (stList.Count < 5)
                    {
                        errorMsg = "DataError";
                        return null;
                    }
                    stList.RemoveRange(0, 3);
                    stList.RemoveRange(stList.Count - 2, 2);
                    string dataSpan = String.Join(" ", stList.ToArray());
                    // The matched template's read format, number type and register count drive the
                    // decoding.
                    return AnalysisDataDetail(dataSpan, _AnalysisList[index]._AnalysisReadFormat, _AnalysisList[index]._NumberFormateTpye, _AnalysisList[index]._NumberOfRegisters, ref errorMsg);
                }
                /// <summary>
                /// 通过指令字符串解析返回数据
                /// </summary>
                /// <param name="SendStr"></param>
                /// <param name="revBuffer"></param>
                /// <param name="errorMsg"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisData(string SendStr, byte[] revBuffer, ref string errorMsg)
                {
                    if (revBuffer.Length < 4)
                    {
                        return null;
                    }
                    // Uses the same address stripping and lookup as the text overload. The reply
                    // is then sliced by RTU.GetValidData into data bytes without the header and
                    // CRC.
                    SendStr = SendStr.Remove(0, 2);//移除功能码
                    SendStr = StrHandling.FormatCommand_16(SendStr);
                    if (!_AnalysisCommandList.ContainsKey(SendStr))
                    {
                        errorMsg = "读取指令不在设置范围内";
                        return null;
                    }
                    int index = _AnalysisCommandList[SendStr];  //获取配置指数
                    //获取返回解析模板、解析指令
                    byte[] dataSpan = RTU.GetValidData(revBuffer, ref errorMsg);
                    return AnalysisDataDetail(dataSpan, _AnalysisList[index]._AnalysisReadFormat, ref errorMsg, _AnalysisList[index]._NumberFormateTpye, _AnalysisList[index]._NumberOfRegisters);
                }
                /// <summary>
                /// 通过dataspan 解析数据
                /// </summary>
                /// <param name="dataSpan"></param>
                /// <param name="param"></param>
                /// <param name="errorMsg"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisDataDetail(string dataSpan, string param, string FormatType, string NumberOfRegisters, ref string errorMsg)
                {
                    try
                    {   //先得到格式列表
                        Dictionary<string, string> dicAnalysisResult = new Dictionary<string, string>();
                        // Reading i takes numberInt*2 byte tokens starting at token i*numberInt*2.
                        // With the default of 2 registers, U1,U2,U3 read tokens 0-3, 4-7 and 8-11.
                        // Positions count every name, including empty ones, which are skipped
                        // without decoding.
                        dataSpan = StrHandling.FormatCommand_16(dataSpan);
                        List<string> stList = new List<string>(dataSpan.Split(' '));
                        List<string> stListAnalysis = new List<string>(param.Split(','));
                        // A register count that fails to parse, or is zero, slices as 2. The int
                        // and uint branches switch on the original string, though, so such a value
                        // gives empty results for those types.
                        Int32.TryParse(NumberOfRegisters, out int numberInt);
                        if (numberInt == 0)
                            numberInt = 2;
                        for (int i = 0; i < stListAnalysis.Count; i++)
                        {
                            if (stListAnalysis[i] == "")
                            {
                                continue;
                            }
                            string numberStr = "";
                            // The tokens are joined without spaces, for example 43 66 80 00
                            // becomes 43668000.
                            for (int j = 0; j < numberInt * 2; j++)
                            {
                                numberStr += stList[i * numberInt * 2 + j];
                            }
                            // A three-register integer is six bytes, widened to eight for the
                            // 64-bit converters. For int the sign is copied, so FF FF FF FF FF FE
                            // gets ff ff in front and reads as -2; for uint zeros are always put
                            // in front. Only the exact text 3 triggers this widening.
                            if (FormatType.ToLower() == "int" && NumberOfRegisters == "3")
                            {
                                //11位补ff ff
                                byte[] buf = StrHandling.ConvertStringToByte_16(numberStr, false);
                                if (buf == null)
                                {
                                    errorMsg = "ConvertError";
                                    return null;
                                }
                                //字典转换
                                if (buf[0] > 0X7F)
                                {
                                    numberStr = "ff ff " + numberStr;
                                }
                                else
                                {
                                    numberStr = "00 00" + numberStr;//01 01 11补00 00
                                }
                            }
                            else if (FormatType.ToLower() == "uint" && NumberOfRegisters == "3")
                            {
                                numberStr = "00 00" + numberStr;//01 01 11补00 00
                            }
                            string res = "";
                            // An unknown format type falls to the float branch. For int and uint,
                            // a register count other than 1, 2 or 3 leaves res empty.
                            switch (FormatType.ToLower())
                            {
                                case "float":
                                    {
                                        float numberFloat = ConvertHexStrReversToFloat(numberStr);
                                        res = StrHandling.ConvertWithNum.ChangeFloatToRawStr(numberFloat);
                                        break;
                                    }
                                case "int":
                                    {
                                        switch (NumberOfRegisters)
                                        {

                                            case "1":
                                                {
                                                    short numberInt16 = StrHandling.ConvertWithNum.HexStrToInt16(numberStr, ref errorMsg);
                                                    res = numberInt16.ToString();
                                                    break;
                                                }
                                            case "2":
                                                {
                                                    int ss = StrHandling.ConvertWithNum.HexStrToInt(numberStr, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "3":
                                                {
                                                    long ss = StrHandling.ConvertWithNum.HexStrToInt64(numberStr, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                        break;
                                    }
                                case "uint":
                                    {
                                        switch (NumberOfRegisters)
                                        {

                                            case "1":
                                                {
                                                    UInt16 ss = StrHandling.ConvertWithNum.HexStrToUInt16(numberStr, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "2":
                                                {
                                                    UInt32 ss = StrHandling.ConvertWithNum.HexStrToUInt32(numberStr, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "3":
                                                {
                                                    UInt64 ss = StrHandling.ConvertWithNum.HexStrToUInt64(numberStr, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        float numberFloat = ConvertHexStrReversToFloat(numberStr);
                                        res = StrHandling.ConvertWithNum.ChangeFloatToRawStr(numberFloat);
                                        break;
                                    }
                            }

                            // A name that appears twice gets both texts joined without a
                            // separator; for example, 1.5 followed by 2 gives 1.52. Repeated names
                            // therefore merge their values instead of raising a duplicate-key
                            // error.
                            if (dicAnalysisResult.ContainsKey(stListAnalysis[i]))
                            {
                                dicAnalysisResult[stListAnalysis[i]] += res;
                            }
                            else
                            {
                                dicAnalysisResult.Add(stListAnalysis[i], res);
                            }
                        }
                        return dicAnalysisResult;
                    }
                    catch (Exception ex)
                    {
                        // Too few tokens for the format, or an exception from a converter, ends
                        // here with null and the exception text.
                        errorMsg = ex.Message;
                        return null;
                    }

                }
                /// <summary>
                /// 通过dataspan 解析数据
                /// </summary>
                /// <param name="dataSpan"></param>
                /// <param name="param"></param>
                /// <param name="errorMsg"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisDataDetail(byte[] dataSpan, string param, ref string errorMsg, string FormatType = "float", string NumberOfRegisters = "2")
                {
                    try
                    {   //先得到格式列表
                        Dictionary<string, string> dicAnalysisResult = new Dictionary<string, string>();
                        // Works on a copy from ByteHandling.CopyBuffer, so the caller's reply
                        // bytes are not touched. Slicing, widening and merging follow the text
                        // overload, with the DHConverter.Num readers in place of the hex-text
                        // converters.
                        dataSpan = ByteHandling.CopyBuffer(dataSpan);

                        List<string> stListAnalysis = new List<string>(param.Split(','));
                        Int32.TryParse(NumberOfRegisters, out int numberInt);
                        if (numberInt == 0)
                            numberInt = 2;
                        for (int i = 0; i < stListAnalysis.Count; i++)
                        {
                            if (stListAnalysis[i] == "")
                            {
                                continue;
                            }
                            byte[] numberByte = new byte[numberInt * 2];
                            for (int j = 0; j < numberInt * 2; j++)
                            {
                                numberByte[j] = dataSpan[i * numberInt * 2 + j];
                            }
                            if (FormatType.ToLower() == "int" && NumberOfRegisters == "3")
                            {
                                //11位补ff ff
                                byte[] buf = ByteHandling.CopyBuffer(numberByte);
                                if (buf == null)
                                {
                                    errorMsg = "ConvertError";
                                    return null;
                                }
                                //字典转换
                                if (buf[0] > 0X7F)
                                {
                                    // Sign extension on raw bytes: a top byte above 0x7F puts FF
                                    // FF in front, so 80 00 00 00 00 00 becomes FF FF 80 00 00 00
                                    // 00 00 and stays negative as an Int64.
                                    numberByte = new byte[] { 0xff, 0xff, numberByte[0], numberByte[1], numberByte[2], numberByte[3], numberByte[4], numberByte[5] };
                                }
                                else
                                {

                                    numberByte = new byte[] { 0x00, 0x00, numberByte[0], numberByte[1], numberByte[2], numberByte[3], numberByte[4], numberByte[5] };
                                    //01 01 11补00 00
                                }
                            }
                            else if (FormatType.ToLower() == "uint" && NumberOfRegisters == "3")
                            {
                                numberByte = new byte[] { 0x00, 0x00, numberByte[0], numberByte[1], numberByte[2], numberByte[3], numberByte[4], numberByte[5] };//01 01 11补00 00
                            }
                            string res = "";
                            switch (FormatType.ToLower())
                            {
                                case "float":
                                    {
                                        float numberFloat = DHConverter.Num.ToFloat(numberByte, ref errorMsg);
                                        res = StrHandling.ConvertWithNum.ChangeFloatToRawStr(numberFloat);
                                        break;
                                    }
                                case "int":
                                    {
                                        switch (NumberOfRegisters)
                                        {

                                            case "1":
                                                {
                                                    short numberInt16 = DHConverter.Num.ToInt16(numberByte, ref errorMsg);
                                                    res = numberInt16.ToString();
                                                    break;
                                                }
                                            case "2":
                                                {
                                                    int ss = DHConverter.Num.ToInt(numberByte, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "3":
                                                {
                                                    long ss = DHConverter.Num.ToInt64(numberByte, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                        break;
                                    }
                                case "uint":
                                    {
                                        switch (NumberOfRegisters)
                                        {

                                            case "1":
                                                {
                                                    UInt16 ss = DHConverter.Num.ToUInt16(numberByte, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "2":
                                                {
                                                    UInt32 ss = DHConverter.Num.ToUInt(numberByte, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            case "3":
                                                {
                                                    UInt64 ss = DHConverter.Num.ToUInt64(numberByte, ref errorMsg);
                                                    res = ss.ToString();
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        float numberFloat = DHConverter.Num.ToFloat(numberByte, ref errorMsg);
                                        // Unknown types decode as float but print in fixed
                                        // notation with up to 339 fraction digits, while the float
                                        // case uses ChangeFloatToRawStr, so the same value may
                                        // print differently in the two cases.
                                        res = numberFloat.ToString("0." + new string('#', 339));
                                        break;
                                    }
                            }

                            if (dicAnalysisResult.ContainsKey(stListAnalysis[i]))
                            {
                                dicAnalysisResult[stListAnalysis[i]] += res;
                            }
                            else
                            {
                                dicAnalysisResult.Add(stListAnalysis[i], res);
                            }
                        }
                        return dicAnalysisResult;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return null;
                    }

                }
                /// <summary>
                /// 通过dataspan 解析数据
                /// </summary>
                /// <param name="dataSpan"></param>
                /// <param name="param"></param>
                /// <param name="errorMsg"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisDataDetail(string dataSpan, string param, ref string errorMsg)
                {
                    try
                    {
                        //先得到格式列表
                        Dictionary<string, string> dicAnalysisResult = new Dictionary<string, string>();
                        // Fixed layout: every reading is a float built from the four tokens at
                        // i*4. dataSpan is split as given, so it must already be single-space
                        // separated. Empty names keep their slot.
                        List<string> stList = new List<string>(dataSpan.Split(' '));
                        List<string> stListAnalysis = new List<string>(param.Split(','));
                        for (int i = 0; i < stListAnalysis.Count; i++)
                        {
                            if (stListAnalysis[i] == "")
                            {
                                continue;
                            }
                            string numberStr = stList[i * 4] + stList[i * 4 + 1] + stList[i * 4 + 2] + stList[i * 4 + 3];
                            float numberFloat = ConvertHexStrReversToFloat(numberStr);
                            string res = StrHandling.ConvertWithNum.ChangeFloatToRawStr(numberFloat);
                            if (dicAnalysisResult.ContainsKey(stListAnalysis[i]))
                            {
                                dicAnalysisResult[stListAnalysis[i]] += res;
                            }
                            else
                            {
                                dicAnalysisResult.Add(stListAnalysis[i], res);
                            }
                        }
                        return dicAnalysisResult;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return null;
                    }

                }

                /// <summary>
                /// 0464协议解析
                /// </summary>
                /// <param name="dataSpan"></param>
                /// <returns></returns>
                public static Dictionary<string, string> Analysis0464(string dataSpan)
                {
                    //先得到格式列表
                    Dictionary<string, string> dicAnalysisResult = new Dictionary<string, string>();

                    // Fixed layout of 30 names, each a four-token float. The trailing comma adds a
                    // 31st, empty name that this loop also reads, so dataSpan needs at least 124
                    // tokens. There is no catch, so shorter input throws to the caller.
                    string[] stList = dataSpan.Split(' ');
                    string analysisDataSent = "U1,U2,U3,I1,I2,I3,P1,P2,P3,S1,S2,S3,Q1,Q2,Q3,PF1,PF2,PF3,Ang1,Ang2,Ang3,UAve,IAve,USum,PT,ST,QT,PFT,AngT,Freq,";
                    string[] strArrayAnalysis = analysisDataSent.Split(',');
                    for (int i = 0; i < strArrayAnalysis.Length; i++)
                    {
                        string numberStr = stList[i * 4] + stList[i * 4 + 1] + stList[i * 4 + 2] + stList[i * 4 + 3];
                        float numberFloat = ConvertHexStrReversToFloat(numberStr);
                        string res = StrHandling.ConvertWithNum.ChangeFloatToRawStr(numberFloat);
                        if (dicAnalysisResult.ContainsKey(strArrayAnalysis[i]))
                        {
                            dicAnalysisResult[strArrayAnalysis[i]] += res;
                        }
                        else
                        {
                            dicAnalysisResult.Add(strArrayAnalysis[i], res);
                        }
                    }
                    return dicAnalysisResult;
                }

                #endregion

            }

            /// <summary>
            /// 命令格式枚举
            /// </summary>
            public enum CommandFormatEnum
            {
                /// <summary>
                /// These are the keys of the dictionary that CommandAnalysis returns, in frame
                /// order.
                /// </summary>
                MeterAddress,
                FunctionCode,
                StartAddress,
                RegistersNumber,
                DataSpan
            }
            /// <summary>
            /// 工具类
            /// </summary>
            public class Tools
            {
                /// <summary>
                /// The text must already be hex byte tokens. An empty string returns null, and
                /// conversion or CRC exceptions are logged and give null. Otherwise the result is
                /// the bytes followed by the CRC, low byte first.
                /// </summary>
                public static byte[] getCommandBuf_Modbus(string sendStr)
                {
                    try
                    {
                        if ("".Equals(sendStr)) return null;//此处一定要进行判断，增加程序的可行性。 

                        byte[] CommandBufferForCrc = StrHandling.ConvertStringToByte_16(sendStr, false);
                        CommandBufferForCrc = CRC.GetCRC16Datas(CommandBufferForCrc);

                        return CommandBufferForCrc;
                    }
                    catch (Exception ex)
                    {
                        ConsoleControl.CCLog(ex.Message);
                        return null;
                    }
                }
                
                /// <summary>
                /// 指令格式解析
                /// </summary>
                /// <param name="command"></param>
                /// <returns></returns>
                public static Dictionary<CommandFormatEnum,string> CommandAnalysis(string command)  //C8 04 C0 00 3E 27 53 
                {
                    // Splits on single spaces and needs at least six tokens: address, function
                    // code, two start-address bytes and two count bytes. Everything after them is
                    // joined into DataSpan. For example, 01 10 00 0A 00 02 04 11 22 33 44 gives
                    // start 00 0A, count 00 02 and DataSpan 04 11 22 33 44. A CRC left on the
                    // command also ends up in DataSpan.
                    Dictionary<CommandFormatEnum, string> result = new Dictionary<CommandFormatEnum, string>();
                    if(command.Split(' ').Length<6)
                    {
                        return null;
                    }
                    List<string> lst= new List<string>(command.Split(' '));
                    result.Add(CommandFormatEnum.MeterAddress, lst[0]);
                    result.Add(CommandFormatEnum.FunctionCode, lst[1]);
                    result.Add(CommandFormatEnum.StartAddress, StrHandling.FormatCommand_16(lst[2] + lst[3]));
                    result.Add(CommandFormatEnum.RegistersNumber, StrHandling.FormatCommand_16(lst[4] + lst[5]));
                    string str = "";
                    if (lst.Count > 6)
                    {
                        for(int i=6;i<lst.Count;i++)
                        {
                            str += lst[i];
                        }
                    }
                    str=StrHandling.FormatCommand_16(str.Trim());
                    result.Add(CommandFormatEnum.DataSpan, str);
                    return result;
                }
            }
        }
        /// <summary>
        /// 校验相关函数
        /// </summary>
        public class CRC
        {
            /// <summary>
            /// 校验crc是否正确
            /// </summary>
            /// <returns>true代表通过校验</returns>
            public static bool IsCrcOK(byte[] datas)
            {
                // The last two bytes are taken as the CRC, low byte first, and compared with the
                // CRC of everything before them. Fewer than two bytes fails. A null array throws,
                // which is why the callers test for null first.
                if (datas.Length < 2)
                {
                    return false;
                }
                int dataLenght = datas.Length - 2;
                byte[] crcDatas = new byte[dataLenght];
                System.Array.Copy(datas, 0, crcDatas, 0, dataLenght);

                byte[] crc16 = GetModbusCrc16(crcDatas);
                if (crc16[0] == datas[dataLenght] && crc16[1] == datas[dataLenght + 1])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// 获取指定内容的crc16校验值
            /// </summary>
            /// <param name="datas"></param>
            /// <returns></returns>
            public static byte[] GetCRC16Datas(byte[] datas)
            {
                // Returns a new array: the input followed by the CRC low byte, then the high byte.
                // For example, 01 03 00 00 00 01 becomes 01 03 00 00 00 01 84 0A.
                int dataLenght = datas.Length;
                byte[] crc16 = GetModbusCrc16(datas);
                byte[] nowdatas = new byte[dataLenght + 2];
                System.Array.Copy(datas, nowdatas, dataLenght);
                System.Array.Copy(crc16, 0, nowdatas, dataLenght, 2);
                return nowdatas;
            }

            /// <summary>
            /// 获取modbus循环冗余校验码
            /// </summary>
            /// <param name="bytes"></param>
            /// <returns></returns>
            private static byte[] GetModbusCrc16(byte[] bytes)
            {
                // Modbus CRC-16: start at 0xFFFF and XOR each byte into the low half. Then, eight
                // times, shift the 16-bit value right and XOR it with 0xA001 when the bit shifted
                // out was 1. The value is held as two bytes, so the bit leaving the high byte is
                // carried into the top of the low byte by hand.
                byte yHigh = 0xFF;
                byte yLow = 0xFF;
                byte first = 0xA0;		//16位消息数据关联处理多项式系数为0xA001，moud（)
                byte second = 0x01;
                for (int i = 0; i < bytes.Length; i++)
                {
                    yLow ^= bytes[i];			//低8位异或于对应低字节
                    for (int j = 0; j < 8; j++)
                    {
                        byte ti = yHigh;
                        byte tj = yLow;
                        yHigh >>= 1;			 //高位右移一位
                        yLow >>= 1;             //低位右移一位
                        if ((ti & 1) == 1)		//高位移出的最低位补到低位的最高位
                        {
                            yLow |= 1 << 7;
                        }
                        if ((tj & 1) == 1)	//低位移出的最低位为1时，按多项式异或
                        {
                            yHigh ^= first;
                            yLow ^= second;
                        }
                    }
                }
                // Low byte first, the order Modbus puts on the wire and the order IsCrcOK compares
                // against.
                return new byte[] { yLow, yHigh };
            }
        }

        /// <summary>
        /// TCP相关的封装工具
        /// </summary>
        public class TCP
        {
            /// <summary>
            /// 生成TCP指令
            /// </summary>
            /// <param name="CommandWithoutCRC"></param>
            /// <returns></returns>
            public static byte[] CommandBuilder(string CommandWithoutCRC, ref string errorMsg)
            {
                try
                {
                    // Puts the six-byte Modbus TCP header in front of an address-plus-PDU command
                    // with no CRC. The transaction and protocol IDs are always zero, so replies
                    // can't be matched to requests by transaction ID. The length field is the
                    // command's byte count.
                    string command = CommandWithoutCRC;
                    command = StrHandling.FormatCommand_16(command);
                    string transmissionID = "00 00 ";//事务处理标识符
                    string protocolID = "00 00 ";//协议标识符
                    // The length is counted in tokens, so it relies on FormatCommand_16 producing
                    // one token per byte.
                    string length = StrHandling.ConvertIntToString_16(command.Split(' ').Length, 2);//长度标识
                    command = StrHandling.FormatCommand_16(transmissionID + protocolID + length + command);
                    byte[] cmdBuf = StrHandling.ConvertStringToByte_16(command, false);
                    return cmdBuf;
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return null;
                }
            }
            /// <summary>
            /// 生成TCP指令
            /// </summary>
            /// <param name="CommandWithoutCRC"></param>
            /// <returns></returns>
            public static byte[] CommandBuilder(byte[] CommandWithoutCRC, ref string errorMsg)
            {
                try
                {
                    byte[] transmissionID = new byte[2] { 0x00, 0x00 };//事务处理标识符
                    byte[] protocolID = new byte[2] { 0x00, 0x00 };//协议标识符
                    // The length is written big-endian: BitConverter returns the little-endian
                    // bytes on Windows, and Reverse swaps them. A 6-byte command therefore gives
                    // 00 06 and the frame 00 00 00 00 00 06 followed by the command. Null input
                    // throws inside the try and returns null.
                    byte[] length = BitConverter.GetBytes((Int16)CommandWithoutCRC.Length);
                    Array.Reverse(length);
                    byte[] res = new byte[6 + CommandWithoutCRC.Length];
                    Array.Copy(transmissionID, 0, res, 0, 2);
                    Array.Copy(protocolID, 0, res, 2, 2);
                    Array.Copy(length, 0, res, 4, 2);
                    Array.Copy(CommandWithoutCRC, 0, res, 6, CommandWithoutCRC.Length);
                    return res;
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return null;
                }

            }

            /// <summary>
            /// 校验TCP指令返回值是否合规
            /// </summary>
            /// <param name="Send"></param>
            /// <param name="Rev"></param>
            /// <returns></returns>
            public static bool CheckRev(byte[] Send, byte[] Rev, ref string errorMsg)
            {
                try
                {
                    // Frames shorter than six bytes return false with errorMsg unchanged.
                    if (Send.Length < 6)
                    {
                        return false;
                    }
                    if (Rev.Length < 6)
                    {
                        return false;
                    }
                    // The six-byte header is cut from both frames, and the rest, from the address
                    // onward, goes to RTU.RevCheck with the CRC check off. Transaction IDs and
                    // length fields are not compared. A reply of exactly six bytes leaves an empty
                    // PDU, which RevCheck rejects as BuffEmpty.
                    byte[] traSend = new byte[Send.Length - 6];
                    Array.Copy(Send, 6, traSend, 0, Send.Length - 6);
                    byte[] traRev = new byte[Rev.Length - 6];
                    Array.Copy(Rev, 6, traRev, 0, Rev.Length - 6);
                    return Modbus.RTU.RevCheck(traSend, traRev, out errorMsg, false);
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    return false;
                }
            }


            /// <summary>
            /// TCP数据包解析
            /// </summary>
            public class Analysis
            {
                public static string GetValidData(string rev, ref string errorMsg)
                {
                    try
                    {
                        // Returns only the data bytes of a read reply. Nothing is cut at the end
                        // because TCP frames carry no CRC.
                        rev = StrHandling.FormatCommand_16(rev);
                        List<string> lst = new List<string>(rev.Split(' '));
                        if (lst.Count < 9)
                        {
                            errorMsg = "DataError";
                            return "";
                        }
                        // Drops nine tokens: the six header bytes plus address, function code and
                        // byte count. For example, 00 00 00 00 00 07 01 03 04 11 22 33 44 gives 11
                        // 22 33 44.
                        lst.RemoveRange(0, 9);
                        // At least two data tokens must remain, otherwise DataError is returned.
                        if (lst.Count < 2)
                        {
                            errorMsg = "DataError";
                            return "";
                        }

                        string res = String.Join(" ", lst.ToArray());

                        return res;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return "";
                    }
                }
                /// <summary>
                /// 获取有效数据
                /// </summary>
                /// <param name="res"></param>
                /// <returns></returns>
                public static byte[] GetValidBuffer(byte[] buff, ref string errorMsg)
                {
                    try
                    {
                        // Cuts only the six-byte header, so the result starts at the address byte,
                        // the shape the RTU checks and AnalysisData expect. Fewer than six bytes
                        // returns null with no message; exactly six bytes gives an empty array.
                        if (buff.Length < 6)
                        {
                            return null;
                        }
                        byte[] res = new byte[buff.Length - 6];
                        Array.Copy(buff, 6, res, 0, buff.Length - 6);
                        return res;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return null;
                    }
                }
                /// <summary>
                /// 校验TCP指令和返回值是否合规
                /// </summary>
                /// <param name="Send"></param>
                /// <param name="Rev"></param>
                /// <returns></returns>
                public static bool CheckRev(byte[] Send, byte[] Rev, ref string errorMsg)
                {
                    try
                    {
                        // Runs the same checks as TCP.CheckRev: the header is cut from both
                        // frames, and RevCheck runs without a CRC check.
                        if (Send.Length < 6)
                        {
                            return false;
                        }
                        if (Rev.Length < 6)
                        {
                            return false;
                        }
                        byte[] traSend = new byte[Send.Length - 6];
                        Array.Copy(Send, 6, traSend, 0, Send.Length - 6);
                        byte[] traRev = new byte[Rev.Length - 6];
                        Array.Copy(Rev, 6, traRev, 0, Rev.Length - 6);
                        return Modbus.RTU.RevCheck(traSend, traRev, out errorMsg, false);
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return false;
                    }
                }


                /// <summary>
                /// 解析数据段
                /// </summary>
                /// <param name="sendBuff"></param>
                /// <param name="revBuff"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisData(byte[] sendBuff, byte[] revBuff, ref string errorMsg)
                {
                    try
                    {
                        // Must be called with errorMsg empty; any text already in it, for example
                        // from an earlier call, makes this return null.
                        if (sendBuff == null || revBuff == null || errorMsg.Length > 0)
                        {
                            return null;
                        }
                        // Both buffers become hex text for RTU.Analysis.AnalysisData, which strips
                        // a request address and a reply header plus two trailing CRC tokens. The
                        // appended 00 00 stands in for that CRC. The command lookup matches only
                        // when sendBuff starts at the address byte, as GetValidBuffer leaves it.
                        var send = StrHandling.ConvertByteToString_16(sendBuff);
                        var res = StrHandling.ConvertByteToString_16(revBuff) + "00 00 ";
                        var dic = Modbus.RTU.Analysis.AnalysisData(send, res, ref errorMsg);
                        return dic;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return null;
                    }
                }
                /// <summary>
                /// 解析数据区
                /// </summary>
                /// <param name="dataSpan"></param>
                /// <param name="param"></param>
                /// <param name="errorMsg"></param>
                /// <returns></returns>
                public static Dictionary<string, string> AnalysisDataDetail(string dataSpan, string param, ref string errorMsg)
                {
                    try
                    {
                        // Decodes four-token floats in name order through the RTU text parser; its
                        // errors come back as null with errorMsg set.
                        return Modbus.RTU.Analysis.AnalysisDataDetail(dataSpan, param, ref errorMsg);
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                        return null;
                    }
                }
            }
        }
    }
}
