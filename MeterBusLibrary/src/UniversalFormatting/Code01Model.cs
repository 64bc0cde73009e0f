/*
 * Represents one type-01 test record that travels as '@'-separated text. One constructor splits a
 * received message and assigns fields by position, with positions 21 to 27 optional. The other
 * builds a record from typed values: it fixes the code, formats the time and flags, adds the value
 * from ComputerUniqueHelper.GetComputerUUID and validates the result. Code01Check and
 * Code01CheckChinese apply the same ordered rules and differ only in the error text they give.
 * ToString writes the fields back in the same positions and returns an empty string whenever the
 * check fails, so only records that pass are serialised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UniversalFormatting
{
    /// <summary>
    /// 通用化格式功能码01模型
    /// </summary>
    public class Code01Model
    {
        /// <summary>
        /// 功能码
        /// </summary>
        public string Code { get; set; } = "";
        /// <summary>
        /// KEY
        /// </summary>
        public string Key { get; set; } = "";

        /// <summary>
        /// RecordID and RecordName sit at message positions 2 and 3; position 1 is the Key.
        /// </summary>
        public string RecordID { get; set; } = "";
        public string RecordName { get; set; } = "";
        /// <summary>
        /// 测试类型JB CS FJ QT BCP
        /// </summary>
        public string RecordType { get; set; } = "";
        /// <summary>
        /// 合同号
        /// </summary>
        public string ContractNo { get; set; } = "";
        /// <summary>
        /// 批次号
        /// </summary>
        public string BatchNo { get; set; } = "";
        /// <summary>
        /// 表SN
        /// </summary>
        public string MeterSn { get; set; } = "";
        /// <summary>
        /// 表名称
        /// </summary>
        public string MeterName { get; set; } = "";
        /// <summary>
        /// 表型名称
        /// </summary>
        public string MeterTypeName { get; set; } = "";
        /// <summary>
        /// 表型代码
        /// </summary>
        public string MeterTypeCode { get; set; } = "";
        /// <summary>
        /// 工序号
        /// </summary>
        public string ProcedureNo { get; set; } = "";
        /// <summary>
        /// 显示版本号
        /// </summary>
        public string DisplaySoftwareVersion { get; set; } = "";
        /// <summary>
        /// 内部校验版本号
        /// </summary>
        public string InternalSoftwareVersion { get; set; } = "";
        /// <summary>
        /// 上传人
        /// </summary>
        public string UpdateUser { get; set; } = "";
        /// <summary>
        /// 设备ID
        /// </summary>
        public string EquipmentID { get; set; } = "";
        /// <summary>
        /// 设备类型
        /// </summary>
        public string EquipmentType { get; set; } = "";
        /// <summary>
        /// 设备型号
        /// </summary>
        public string EquipmentModel { get; set; } = "";
        /// <summary>
        /// 测试时间
        /// </summary>
        public string TestTime { get; set; } = "";
        /// <summary>
        /// 是否全部通过
        /// </summary>
        public string AllPass { get; set; } = "";
        /// <summary>
        /// 除去模版内的数据信息 4294位
        /// </summary>
        public string Data { get; set; } = "";
        /// <summary>
        /// 仪表流水号
        /// </summary>
        public string SerialNumber { get; set; } = "";
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNumber { get; set; } = "";
        /// <summary>
        /// 铭牌编码
        /// </summary>
        public string SubboardCode { get; set; } = "";
        /// <summary>
        /// 错误项目
        /// </summary>
        public string ErrorItem { get; set; } = "";
        /// <summary>
        /// 唯一计算Key
        /// </summary>
        public string UniqueID { get; set; } = "";
        /// <summary>
        /// 允许转发
        /// </summary>
        public string AllowForward { get; set; } = "";
        /// <summary>
        /// 设备运维号
        /// </summary>
        public int DevMark { get; set; } = 0;
        /// <summary>
        /// 测试类型
        /// </summary>

        private List<string> recordTypeList = new List<string>() { "JB", "CS", "FJ", "QT", "BCP" };

        /// <summary>
        /// Member names equal the strings in recordTypeList, so values set from this enum in the
        /// building constructor always pass the record and equipment type checks. The parsing
        /// constructor takes raw text, which may fail them.
        /// </summary>
        public enum RecordTypeEnum
        {
            /// <summary>
            /// 全检
            /// </summary>
            JB,
            /// <summary>
            /// 抽检
            /// </summary>
            CS,
            /// <summary>
            /// 复检
            /// </summary>
            FJ,
            /// <summary>
            /// 型式试验
            /// </summary>
            QT,
            /// <summary>
            /// 科研
            /// </summary>
            BCP
        }

        /// <summary>
        /// Parses a received message by position after splitting on '@'. Fewer than 21 parts sets
        /// datalengtherror and leaves every field at its empty default. No validation runs here, so
        /// callers must call Code01Check; errorMsg is left untouched on success.
        /// </summary>
        public Code01Model(string mes, ref string errorMsg)
        {
            try
            {
                List<string> list = new List<string>(mes.Split('@'));
                if (list.Count < 21)
                {
                    errorMsg = "datalengtherror";
                    return;
                }
                // Position 20 (Data) is the last required field; a message with exactly 21 parts
                // leaves all extension fields empty.
                Code = list[0];
                Key = list[1];
                RecordID = list[2];
                RecordName = list[3];
                RecordType = list[4];
                ContractNo = list[5];

                BatchNo = list[6];
                MeterSn = list[7];
                MeterName = list[8];
                MeterTypeName = list[9];
                MeterTypeCode = list[10];

                ProcedureNo = list[11];
                DisplaySoftwareVersion = list[12];
                InternalSoftwareVersion = list[13];
                UpdateUser = list[14];
                EquipmentID = list[15];

                EquipmentType = list[16];
                EquipmentModel = list[17];
                TestTime = list[18];
                AllPass = list[19];
                Data = list[20];

                SerialNumber = "";
                OrderNumber = "";
                SubboardCode = "";
                ErrorItem = "";

                UniqueID = "";
                AllowForward = ""; //允许转发
                DevMark = 0; //设备运维号

                //以下为后续添加扩展内容
                if (list.Count > 21)
                {
                    // Each extension field is read only when the message is long enough, so
                    // shorter messages still parse. A message from ToString ends with '@', giving
                    // 29 parts whose last one is empty.
                    SerialNumber = list[21];
                }

                if (list.Count > 22)
                {
                    OrderNumber = list[22];
                }

                if (list.Count > 23)
                {
                    SubboardCode = list[23];
                }
                if (list.Count > 24)
                {
                    ErrorItem = list[24];
                }
                if (list.Count > 25)
                {
                    UniqueID = list[25];
                }
                if (list.Count > 26)
                {
                    AllowForward = list[26];
                }
                if (list.Count > 27)
                {
                    // Text that is not an integer gives DevMark 0.
                    int.TryParse(list[27], out int i);
                    DevMark = i;
                }
            }
            catch (Exception er)
            {
                // A failure partway leaves the earlier fields set and the later ones at their
                // defaults.
                errorMsg = er.Message;
            }
        }

        /// <param name="_DevMark">设备运维编码：默认为0表示线下调试状态。</param>
        public Code01Model(string _Key, string _RecordID, string _RecordName, RecordTypeEnum _RecordType, string _ContractNo, string _BatchNo, string _MeterSn, string _MeterName, string _MeterTypeName, string _MeterTypeCode, string _ProcedureNo, string _DisplaySoftwareVersion, string _InternalSoftwareVersion, string _UpdateUser, string _EquipmentID, RecordTypeEnum _EquipmentType, string _EquipmentModel, DateTime _TestTime, bool _AllPass, string _Data, ref string errorMsg,
            string _SerialNumber = "",
            string _OrderNumber = "",
            string _SubboardCode = "",
            string _ErrorItem = "",
            bool _AllowForward = true,
            int _DevMark = 0
            )
        {
            // Builds an outgoing record: Code is fixed to 01, the enums become their names, the
            // time is formatted, and then the record is checked. The object is created even when
            // the check fails; only errorMsg, which is cleared on success, shows the outcome.
            try
            {
                Key = _Key;
                Code = "01";
                RecordID = _RecordID;
                RecordName = _RecordName;
                RecordType = _RecordType.ToString();
                ContractNo = _ContractNo;
                BatchNo = _BatchNo;

                MeterSn = _MeterSn;
                MeterName = _MeterName;
                MeterTypeName = _MeterTypeName;
                MeterTypeCode = _MeterTypeCode;
                ProcedureNo = _ProcedureNo;

                DisplaySoftwareVersion = _DisplaySoftwareVersion;
                InternalSoftwareVersion = _InternalSoftwareVersion;
                UpdateUser = _UpdateUser;
                EquipmentID = _EquipmentID;
                // Equipment type is also typed as RecordTypeEnum, so it is checked against the
                // same five codes.
                EquipmentType = _EquipmentType.ToString();

                EquipmentModel = _EquipmentModel;
                // Eighteen digits down to a ten-thousandth of a second, the exact pattern that
                // Code01Check parses back.
                TestTime = _TestTime.ToString("yyyyMMddHHmmssffff");
                // Stored as 1 for pass and 0 for fail.
                AllPass = _AllPass ? "1" : "0";
                Data = _Data;

                SerialNumber = _SerialNumber;
                OrderNumber = _OrderNumber;
                SubboardCode = _SubboardCode;
                ErrorItem = _ErrorItem;

                UniqueID = SYS_Tools.ComputerUniqueHelper.GetComputerUUID();
                AllowForward = _AllowForward ? "0" : "-1"; //0 允许转发 -1不允许
                DevMark = _DevMark;
                if (!Code01Check(ref errorMsg))
                {
                    return;
                }
            }
            catch (Exception er)
            {
                errorMsg = er.Message;
            }
        }
        /// <summary>
        /// 数据检查
        /// </summary>
        public bool Code01Check(ref string errorMsg)
        {
            // Applies the rules in a fixed order and reports only the first failure as a short
            // English code; on success errorMsg is cleared and true is returned.
            try
            {
                // Code comes from position 0 of a parsed message, so any other function code fails
                // first.
                if (Code != "01")
                {
                    errorMsg = "CodeError";
                    return false;
                }
                // Record type must be one of the five codes, compared case-sensitively: cs fails
                // here.
                if (!recordTypeList.Contains(RecordType))
                {
                    errorMsg = "RecordTypeError";
                    return false;
                }

                // Sample inspection (CS) records need a batch number.
                if (RecordType == "CS" && string.IsNullOrEmpty(BatchNo))
                {
                    errorMsg = "BatchNoError";
                    return false;
                }
                if (!recordTypeList.Contains(EquipmentType))
                {
                    errorMsg = "EquipmentTypeError";
                    return false;
                }

                if (ContractNo.Length == 0)
                {
                    errorMsg = "ContractNoError";
                    return false;
                }

                if (RecordType.ToLower() == "cs" && BatchNo.Length == 0)
                {
                    errorMsg = "BatchNoError";
                    return false;
                }
                // At least one identifier is needed: the meter SN or the serial number.
                if (MeterSn.Length == 0 && SerialNumber.Length == 0)
                {
                    errorMsg = "SN/SerialNumberError";
                    return false;
                }
                // A serial number, when given, has exactly 20 characters; 19 digits fail here.
                if (SerialNumber.Length != 0 && SerialNumber.Length != 20)
                {
                    errorMsg = "SerialNumberLengthError";
                    return false;
                }
                // It must also parse as a decimal; any 20-digit integer fits, since decimal holds
                // about 28 digits.
                if (SerialNumber.Length != 0 && !decimal.TryParse(SerialNumber, out _))
                {
                    errorMsg = "SerialNumberError";
                    return false;
                }
                // The meter type code has exactly four characters of any kind.
                if (MeterTypeCode.Length != 4)
                {
                    errorMsg = "MeterTypeError";
                    return false;
                }
                // Uploader, equipment ID and equipment model must be non-empty; their contents are
                // not checked further.
                if (UpdateUser.Length == 0)
                {
                    errorMsg = "UserError";
                    return false;
                }
                if (EquipmentID.Length == 0)
                {
                    errorMsg = "EquipmentIDError";
                    return false;
                }
                if (EquipmentModel.Length == 0)
                {
                    errorMsg = "EquipmentModelError";
                    return false;
                }
                try
                {
                    // TestTime must match the 18-character pattern exactly under the current
                    // culture; a 14-digit time with second precision fails.
                    DateTime.ParseExact(TestTime, "yyyyMMddHHmmssffff", CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    errorMsg = "TimeError";
                    return false;
                }
                errorMsg = "";
                return true;
            }
            catch (Exception)
            {
                // A null field makes a Length call throw; the result is false with errorMsg left
                // as it was, so an empty errorMsg does not prove success.
                return false;
            }
        }

        /// <summary>
        /// 数据检查
        /// </summary>
        public bool Code01CheckChinese(ref string errorMsg)
        {
            // Same rules and order as Code01Check, except that errorMsg holds a Chinese message
            // that includes the offending value or length.
            try
            {
                if (Code != "01")
                {
                    errorMsg = "功能码非01 数据错误";
                    return false;
                }
                if (!recordTypeList.Contains(RecordType))
                {
                    errorMsg = "测试类型错误 非预设内容：" + RecordType;
                    return false;
                }
                if (!recordTypeList.Contains(EquipmentType))
                {
                    errorMsg = "设备类型设置错误 非预设内容：" + EquipmentType;
                    return false;
                }
                if (ContractNo.Length == 0)
                {
                    errorMsg = "合同号长度为0";
                    return false;
                }
                if (RecordType.ToLower() == "cs" && BatchNo.Length == 0)
                {
                    errorMsg = "批次号长度为0";
                    return false;
                }
                if (MeterSn.Length == 0 && SerialNumber.Length == 0)
                {
                    errorMsg = "SN与流水号同时为0";
                    return false;
                }
                if (SerialNumber.Length != 0 && SerialNumber.Length != 20)
                {
                    errorMsg = "流水号长度异常" + SerialNumber.Length.ToString();
                    return false;
                }
                if (SerialNumber.Length != 0 && !decimal.TryParse(SerialNumber, out _))
                {
                    errorMsg = "流水号异常，非数字";
                    return false;
                }
                if (MeterTypeCode.Length != 4)
                {
                    errorMsg = "表型代码长度不为4";
                    return false;
                }
                if (UpdateUser.Length == 0)
                {
                    errorMsg = "数据上传人长度为0";
                    return false;
                }
                if (EquipmentID.Length == 0)
                {
                    errorMsg = "设备ID 长度为0";
                    return false;
                }
                if (EquipmentModel.Length == 0)
                {
                    errorMsg = "设备型号长度为0";
                    return false;
                }
                try
                {
                    DateTime.ParseExact(TestTime, "yyyyMMddHHmmssffff", CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    errorMsg = "时间数据错误";
                    return false;
                }
                errorMsg = "";
                return true;
            }
            catch (Exception)
            {
                // As in Code01Check, an exception returns false without setting errorMsg.
                return false;
            }
        }


        /// <summary>
        /// 生成报文，校验不通过时返回空
        /// SPLIT内容为@
        /// </summary>
        public override string ToString()
        {
            // Writes the fields in the positions the parsing constructor reads, each followed by
            // '@', including the last, so splitting the result on '@' gives 29 parts with an empty
            // last one.
            try
            {
                StringBuilder sb = new StringBuilder();
                // The code is written as the literal 01, not taken from Code; the check below
                // still requires Code to be 01.
                sb.Append("01@");//功能码
                // A null Key formats as empty text, as AppendFormat does with null arguments.
                sb.AppendFormat("{0}@", Key); //编号
                sb.AppendFormat("{0}@", RecordID ?? "");
                sb.AppendFormat("{0}@", RecordName ?? "");
                sb.AppendFormat("{0}@", RecordType ?? "");

                sb.AppendFormat("{0}@", ContractNo ?? "");
                sb.AppendFormat("{0}@", BatchNo ?? "");
                sb.AppendFormat("{0}@", MeterSn ?? "");
                sb.AppendFormat("{0}@", MeterName ?? "");
                sb.AppendFormat("{0}@", MeterTypeName ?? "");

                sb.AppendFormat("{0}@", MeterTypeCode ?? "");
                sb.AppendFormat("{0}@", ProcedureNo ?? "");
                sb.AppendFormat("{0}@", DisplaySoftwareVersion ?? "");
                sb.AppendFormat("{0}@", InternalSoftwareVersion ?? "");
                sb.AppendFormat("{0}@", UpdateUser ?? "");

                sb.AppendFormat("{0}@", EquipmentID ?? "");

                sb.AppendFormat("{0}@", EquipmentType ?? "");
                sb.AppendFormat("{0}@", EquipmentModel ?? "");
                sb.AppendFormat("{0}@", TestTime ?? "");
                sb.AppendFormat("{0}@", AllPass ?? "");
                sb.AppendFormat("{0}@", Data ?? "");

                sb.AppendFormat("{0}@", SerialNumber ?? ""); //仪表流水号
                sb.AppendFormat("{0}@", OrderNumber ?? ""); //订单号
                sb.AppendFormat("{0}@", SubboardCode ?? ""); //铭牌编码
                sb.AppendFormat("{0}@", ErrorItem ?? ""); //错误项目
                sb.AppendFormat("{0}@", UniqueID ?? ""); //唯一计算Key
                sb.AppendFormat("{0}@", AllowForward ?? ""); //允许转发
                // DevMark is written as plain integer text, which the parser reads back with
                // int.TryParse.
                sb.AppendFormat("{0}@", string.Format("{0}", DevMark)); //设备运维号
                string errorMsg = "";
                // Validation runs after building. A record that fails any rule serialises to an
                // empty string and the reason is discarded, so call Code01Check to learn it.
                if (!Code01Check(ref errorMsg))
                {
                    return "";
                }
                return sb.ToString();
            }
            catch (Exception er)
            {
                // Any exception is passed to ConsoleControl.CCLog and also yields an empty string.
                SYS_Tools.DH_Tools.ConsoleControl.CCLog(er.Message, false);
                return "";
            }
        }

    }
}
