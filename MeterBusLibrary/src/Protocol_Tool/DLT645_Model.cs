/*
 * Builds a DL/T 645 read request as hex text and bytes, and checks replies. Address and data
 * identifier are kept as lists of two-character hex strings filled by the setters. BuildCommand
 * joins 68, the six address bytes, 68, control code, data count, data, a modulo-256 checksum and
 * 16. CalCheckSum stores its result in _checkSum for BuildCommand to append. RevClean strips
 * leading FE bytes from a reply, and SimpleCheckRev compares the reply with the request token by
 * token.
 */
using static SYS_Tools.DH_Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Protocol_Tool
{
    public class DLT645_Model
    {
        public string MessageHead { get { return _messageHead; } }

        /// <summary>
        /// 表计地址，此处为字符串表示的数组，每个字符串表示一个字节
        /// 表计地址最大长度为6byte,
        /// 低字节在前，但此处可以优秀倒序，自动矫正顺序
        /// </summary>
        public List<string> Addr { get { return _Addr; } }

        /// <summary>
        /// 帧开始标志，必须为0x68
        /// </summary>
        public string StartHead { get { return _startHead; } set { _startHead = value; } }

        /// <summary>
        /// 控制码，参见方法
        /// </summary>
        public string ControlCode { get { return _controlCode; } set { _controlCode = value; } }

        /// <summary>
        /// 数据长度
        /// </summary>
        public byte DataLength { get; set; }

        /// <summary>
        /// 数据，此处为字符串表示的数组，每个字符串表示一个字节
        /// </summary>
        public List<string> Data { get { return _data; } }

        /// <summary>
        /// 校验码，计算从帧起始后的所有字符，去掉奇偶校验位
        /// 即：从帧起始到校验码字符之前
        /// </summary>
        public string CheckSum { get { return _checkSum; } }

        /// <summary>
        /// 帧结束校验
        /// </summary>
        public string EndFrame { get { return _endFrame; } }

        /// <summary>
        /// 是否有效报文
        /// </summary>
        public bool Valid { get; set; }

        #region Private field for DLT645

        private readonly string _messageHead = "68";

        private List<string> _Addr = new List<string>(6);

        private string _startHead = "68";
        
        private string _controlCode = "";

        private string _dataLength = "";

        private List<string> _data;

        private string _checkSum;

        private readonly string _endFrame = "16";

        #endregion

        #region Public Method for DLT645

        /// <summary>
        /// 通过表计地址、读取的信息字段，生成发送命令
        /// </summary>
        /// <param name="meteraddr"></param>
        /// <param name="data"></param>
        /// <param name="dataLength"></param>
        /// <param name="functionType"></param>
        public DLT645_Model(string meteraddr, int data, int dataLength, string functionType)
        {
            // The setters' bool results are ignored: a failed SetAddr leaves _Addr empty and a
            // failed SetData leaves _data null, so BuildCommand returns null.
            SetAddr(meteraddr);
            SetData(data, dataLength);
            SetControlCode(functionType);
        }

        /// <summary>
        /// Leaves _data null and _Addr empty; SimpleCheckRev uses such an instance only for
        /// CalCheckSum.
        /// </summary>
        public DLT645_Model() { }
        
        /// <summary>
        /// Returns null unless _Addr holds exactly six entries and _data has been set by SetData.
        /// The length byte is the number of data entries, so a 4-byte identifier gives 04, and the
        /// checksum covers everything from the first 68 through the last data byte.
        /// </summary>
        public byte[] BuildCommand()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(_messageHead);
            if (_Addr.Count != 6 || _data == null) return null;
            foreach (string msgbyte in _Addr)
            {
                sb.Append(msgbyte);
            }
            sb.Append(_startHead);
            sb.Append(_controlCode);
            sb.Append(StrHandling.ConvertIntToString_16(_data.Count));
            foreach (string data in _data)
            {
                sb.Append(data);
            }
            // This must run before _checkSum is appended, because its return value is ignored and
            // only the field is used.
            CalCheckSum(sb.ToString());
            sb.Append(_checkSum);
            sb.Append(_endFrame);
            byte[] returnBytes = StrHandling.ConvertStringToByte_16(StrHandling.FormatCommand_16(sb.ToString()), false);
            return returnBytes;
        }

        #endregion

        #region Protocol Elements setter/getter

        /// <summary>
        /// set Meter Address(Not for writing)
        /// 此处为以smallendian形式表示的表计地址字符串
        /// 可以讲byte数组转换为该形式
        /// 或者直接输入bigendian形式的十进制数字字符形式地址
        /// 此过程消除了endianness相关的输入、内部数组、外部数组显示的差异
        /// </summary>
        public bool SetAddr(string input)
        {
            try
            {
                string errString = "";
                string addrStr = StrHandling.ConvertBCDStringToHexStr(input, 6, ref errString);
                
                // The converted address goes through StrHandling's byte and string conversions and
                // is then split into one entry per byte. _Addr is replaced only after every step
                // succeeds, so on any exception the old address stays and false is returned.
                addrStr = StrHandling.ConvertByteToString_16(StrHandling.ConvertStringToByte_16(addrStr,true), 0);
                _Addr = new List<string>(addrStr.Split(' '));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// set CONTROL CODE
        /// ctroltype == "read", then set it with 0x11 which represent for ReadData
        /// </summary>
        public bool SetControlCode(string codeType)
        {
            try
            {
                // Both branches set 11, so every codeType, including null, yields the read control
                // code and true is returned.
                switch (codeType)
                {
                    case "read":
                        _controlCode = "11";
                        break;
                    default:
                        _controlCode = "11";
                        break;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// set DATA AREA
        /// </summary>
        /// <param name="inputCode"></param>
        /// <returns></returns>
        public bool SetData(int inputCode,int codeLength)
        {
            try
            {
                string tempString = StrHandling.ConvertIntToString_16(inputCode, codeLength);

                // 此处数据标识由数据长度确定，按照字符串高位我前低位在后的顺序排列
                // 故需要将该数组倒序排列，并加入,区分
                tempString = StrHandling.FormatCommand_16(tempString);
                string resultString = "";

                byte[] dataIdentifier_byte = StrHandling.ConvertStringToByte_16(tempString,true);
                if (dataIdentifier_byte != null)
                {
                    // 对数据标识每个字节进行加33处理
                    for (int i = 0; i < dataIdentifier_byte.Length; i++)
                    {
                        // Byte addition wraps modulo 256, so identifier bytes 0x00 0x01 become
                        // 0x33 0x34, and 0xCD becomes 0x00.
                        dataIdentifier_byte[i] += 0x33;
                    }
                }
                else
                {
                    return false;
                }

                resultString = StrHandling.ConvertByteToString_16(dataIdentifier_byte, 0);

                // _data is replaced only here, so a null byte conversion or an exception returns
                // false and leaves it unchanged.
                this._data = new List<string>(resultString.Split(' '));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        #endregion
        #region Util Function

        /// <summary>
        /// 输入str计算校验和
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string CalCheckSum(string data)
        {
            //如果不带格式化，就格式化Str
            data = StrHandling.FormatCommand_16(data);
            // Empty or null formatted input returns "" and leaves _checkSum unchanged.
            if (data == null || data.Equals(""))
            {
                return "";
            }
            int sum = 0;
            int originalLen = data.Length;
            int temp = 0;
            // Sums every space-separated token as hex and keeps the low eight bits: "68 11 04"
            // sums to 0x7D, and "FF FF" sums to 0x1FE, giving FE. A one-character result gets a
            // leading '0'.
            foreach (string s in data.Split(' '))
            {
                sum += Convert.ToInt32(s, 16);
            }
            //取低八位
            temp = sum % 256;
            string s2 = StrHandling.ConvertIntToString_16(temp);
            originalLen = s2.Length;
            if (originalLen < 2)
            {
                s2 = '0' + s2;
            }
            _checkSum = s2;
            return s2;
        }

        /// <summary>
        /// 去除由于奇偶校验多余发送的FE,并输出为以空格隔开的字符串
        /// </summary>
        /// <param name="revStr"></param>
        /// <returns></returns>
        public string RevClean(string revStr)
        {
            // Blanks tokens from the front while they start with FE and stops at the first other
            // token, so "FE FE 68 ..." loses both FE tokens while a later FE is kept. The rest is
            // joined without spaces and reformatted.
            string[] revArray = revStr.Split(' ');
            for (int i = 0; i < revArray.Length; i++)
            {
                if (revArray[i].StartsWith("FE"))
                {
                    revArray[i] = "";
                }
                else
                {
                    break;
                }
            }

            return StrHandling.FormatCommand_16(String.Join("", revArray).ToString());
        }

        /// <summary>
        /// check recieved protocol
        /// </summary>
        public bool SimpleCheckRev(string commandStr, string revStr)
        {
            string[] commandStrArray = commandStr.Split(' ');
            string[] revStrArray = revStr.Split(' ');

            // Fewer than 11 tokens in either string returns false before any indexing, which
            // reaches position 8 and the last two tokens.
            if (commandStrArray.Length < 11 || revStrArray.Length < 11)
            {
                return false;
            }

            //check 0~7 bytes.
            for (int i = 0; i < 8; i++)
            {
                // Positions 0–7 are 68, the six address bytes and the second 68, so the reply must
                // echo the request's address exactly, letter case included.
                if (commandStrArray[i] != revStrArray[i])
                {
                    return false;
                }
            }

            //check 8 bytes. command word
            if (revStrArray[8] != "91" && revStrArray[8] != "B1")
            {
                // Position 8 of the reply must be 91 or B1; the request's control code is not
                // compared.
                return false;
            }

            //check the end bytes
            if (commandStrArray[commandStrArray.Length - 1] !=
                revStrArray[revStrArray.Length - 1])
            {
                return false;
            }

            //check command sum
            List<string> strCalList = revStrArray.ToList();

            //calculate sum
            //remove sum and end byte
            strCalList.RemoveAt(strCalList.Count - 1);
            // Removing the last two tokens drops the end mark and the checksum, leaving the bytes
            // the sender summed.
            strCalList.RemoveAt(strCalList.Count - 1);

            // A separate instance is used because CalCheckSum overwrites _checkSum, which would
            // otherwise change this model's stored checksum.
            DLT645_Model tempProtocol = new DLT645_Model();
            string calSum = tempProtocol.CalCheckSum(String.Join(" ", strCalList));
            // This is an exact string comparison, so the received checksum must match
            // CalCheckSum's letter case and two-character width.
            if (calSum != revStrArray[revStrArray.Length - 2])
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
