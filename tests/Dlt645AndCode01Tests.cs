// Jobs J9 (DL/T 645 read command, reply cleaning and check, through Protocol_Tool.DLT645_Model)
// and J10 (type-01 test record, through UniversalFormatting.Code01Model).
using System;
using System.Linq;
using Protocol_Tool;
using UniversalFormatting;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>
    /// Frame645 appends the DL/T 645 checksum and end mark to a reply body, so the rows only have
    /// to list the body bytes.
    /// </summary>
    public class Dlt645AndCode01Tests
    {
        /// <summary>
        /// Null stays null; other arrays become uppercase two-digit hex joined by spaces, the form
        /// the expected strings use.
        /// </summary>
        private static string ToHex(byte[] bytes) => bytes == null ? null : string.Join(" ", bytes.Select(b => b.ToString("X2")));

        /// <summary>The body, its modulo-256 sum as the checksum, and the end mark 16.</summary>
        private static string Frame645(string body) =>
            body + " " + (body.Split(' ').Sum(t => Convert.ToInt32(t, 16)) % 256).ToString("X2") + " 16";

        // ---------------------------------------------------------------- J9

        [Theory]
        [InlineData("123456789012", 0x00010000, "68 12 90 78 56 34 12 68 11 04 33 33 34 33 68 16")]
        [InlineData("1", 0x02010100, "68 01 00 00 00 00 00 68 11 04 33 34 34 35 B6 16")]
        [InlineData("1234567890123", 0x00010000, null)]
        [InlineData("12345678901A", 0x00010000, null)]
        public void J9_ReadCommandHasAddressLowByteFirstDataPlus33AndChecksum(string addr, int dataId, string expected)
        {
            // First row: the address "123456789012" becomes 12 34 56 78 90 12 and is sent reversed
            // as 12 90 78 56 34 12. The id 00 01 00 00 is sent low byte first with 0x33 added to
            // each byte, giving 33 33 34 33. The bytes before the checksum sum to 872, and 872 mod
            // 256 is 0x68. A one-digit address is padded to 01 00 00 00 00 00; thirteen digits, or
            // a non-digit, give null.
            Assert.Equal(expected, ToHex(new DLT645_Model(addr, dataId, 4, "read").BuildCommand()));
        }

        [Theory]
        [InlineData("68 12 90 78 56 34 12 68 91 08 33 33 34 33 35 34 33 33", true)]
        [InlineData("68 12 90 78 56 34 12 68 B1 08 33 33 34 33 35 34 33 33", true)]
        [InlineData("68 12 90 78 56 34 12 68 D1 01 35", false)]
        [InlineData("68 12 90 78 56 34 13 68 91 08 33 33 34 33 35 34 33 33", false)]
        public void J9_SimpleCheckRevAcceptsAMatching91Reply(string replyBody, bool ok)
        {
            var model = new DLT645_Model("123456789012", 0x00010000, 4, "read");
            string command = ToHex(model.BuildCommand());
            // The reply is accepted with control byte 91 or B1 and the command's address. It is
            // refused with D1, or with one address byte changed from 12 to 13.
            Assert.Equal(ok, model.SimpleCheckRev(command, Frame645(replyBody)));
        }

        [Theory]
        [InlineData("68 12 90 78 56 34 12 68 91 08 33 33 34 33 35 34 33 33 BB 16", true)]
        [InlineData("68 12 90 78 56 34 12 68 91 08 33 33 34 33 35 34 33 33 BC 16", false)]
        [InlineData("68 12 90 78 56 34 12 68 91 08 33 33 34 33 35 34 33 33 bb 16", false)]
        [InlineData("68 12 90 78 56 34 12 68 91 08 33 33 34 33 35 34 33 33 BB 17", false)]
        [InlineData("68 12 90 78 56 34 12 68 91 BB", false)]
        public void J9_SimpleCheckRevRefusesAChangedChecksumOrEnd(string reply, bool ok)
        {
            var model = new DLT645_Model("123456789012", 0x00010000, 4, "read");
            // The body bytes sum to 1211, and 1211 mod 256 is 0xBB, so BB 16 is the only accepted
            // tail. The lowercase "bb" is refused, so the check compares hex text
            // case-sensitively; a frame cut short is refused too.
            Assert.Equal(ok, model.SimpleCheckRev(ToHex(model.BuildCommand()), reply));
        }

        [Theory]
        [InlineData("FE FE FE 68 12 91 16", "68 12 91 16")]
        [InlineData("FE 68 FE 16", "68 FE 16")]
        [InlineData("68 12 16", "68 12 16")]
        public void J9_RevCleanDropsLeadingFE(string reply, string expected)
        {
            // Only FE bytes before the first 68 are dropped; an FE later in the frame is kept.
            Assert.Equal(expected, new DLT645_Model().RevClean(reply));
        }

        // ---------------------------------------------------------------- J10

        private static Code01Model Record(ref string errorMsg, string serialNumber = "12345678901234567890") =>
            new Code01Model("K1", "R1", "Name", Code01Model.RecordTypeEnum.CS, "C-100", "B-7", "SN-1", "Meter",
                "Type A", "TA01", "P3", "1.0", "1.0.7", "tester", "EQ-9", Code01Model.RecordTypeEnum.JB, "EM-2",
                new DateTime(2026, 12, 18, 9, 30, 15, 250), true, "data;1;2", ref errorMsg,
                serialNumber, "ORD-5", "SUB-3", "none", false, 7);

        [Fact]
        public void J10_RecordBuiltFromValuesSerialisesAndParsesBack()
        {
            // Preset to "x", so the later Equal("") shows that the constructor clears it.
            string err = "x";
            Code01Model built = Record(ref err);
            Assert.Equal("", err);
            Assert.False(string.IsNullOrEmpty(built.UniqueID));
            string text = built.ToString();
            // 29 fields make 28 separators.
            Assert.Equal(29, text.Split('@').Length);
            Assert.StartsWith("01@K1@R1@Name@CS@C-100@B-7@", text);
            // The record time is written as fourteen digits followed by "2500" for its 250
            // milliseconds, then "1" for the true flag, the data text and the serial number.
            Assert.Contains("@20261218093015" + "2500@1@data;1;2@12345678901234567890@", text);

            Code01Model parsed = new Code01Model(text, ref err);
            Assert.Equal("", err);
            foreach (var p in typeof(Code01Model).GetProperties())
                Assert.True(Equals(p.GetValue(built), p.GetValue(parsed)), p.Name);
            Assert.Equal(text, parsed.ToString());
            // AllowForward reads back as "-1", and DevMark as the 7 passed last to the
            // constructor.
            Assert.Equal("-1", parsed.AllowForward);
            Assert.Equal(7, parsed.DevMark);
            Assert.True(parsed.Code01Check(ref err));
        }

        [Theory]
        [InlineData(0, "02", "CodeError", "功能码非01 数据错误")]
        [InlineData(4, "cs", "RecordTypeError", "测试类型错误 非预设内容：cs")]
        [InlineData(6, "", "BatchNoError", "批次号长度为0")]
        [InlineData(16, "XX", "EquipmentTypeError", "设备类型设置错误 非预设内容：XX")]
        [InlineData(5, "", "ContractNoError", "合同号长度为0")]
        [InlineData(7, "", "SN/SerialNumberError", "SN与流水号同时为0")]
        [InlineData(21, "1234567890123456789", "SerialNumberLengthError", "流水号长度异常19")]
        [InlineData(21, "1234567890123456789X", "SerialNumberError", "流水号异常，非数字")]
        [InlineData(10, "TA1", "MeterTypeError", "表型代码长度不为4")]
        [InlineData(14, "", "UserError", "数据上传人长度为0")]
        [InlineData(15, "", "EquipmentIDError", "设备ID 长度为0")]
        [InlineData(17, "", "EquipmentModelError", "设备型号长度为0")]
        [InlineData(18, "20261218093015", "TimeError", "时间数据错误")]
        public void J10_ReceivedRecordFailsEachRuleOnItsOwn(int position, string value, string code, string chinese)
        {
            string err = "";
            // Built with an empty serial number, so the row that empties SN (field 7) leaves both
            // empty. The serial rows set field 21 themselves.
            string[] parts = Record(ref err, "").ToString().Split('@');
            // Each row breaks exactly one rule, so the error code must be that rule's and no
            // earlier one's.
            parts[position] = value;
            var rec = new Code01Model(string.Join("@", parts), ref err);
            Assert.False(rec.Code01Check(ref err));
            Assert.Equal(code, err);
            Assert.False(rec.Code01CheckChinese(ref err));
            Assert.Equal(chinese, err);
            // A record that fails its check serialises to "".
            Assert.Equal("", rec.ToString());
        }

        [Theory]
        [InlineData(20, "datalengtherror", "")]
        [InlineData(21, "", "")]
        [InlineData(28, "", "NotANumber")]
        public void J10_ShortMessagesParseOrAreRefused(int parts, string expectedErr, string devMark)
        {
            string err = "";
            string[] full = Record(ref err).ToString().Split('@');
            // Field 27 carries DevMark, set here before the message is cut to the first parts
            // fields.
            full[27] = devMark;
            // 20 fields are refused with "datalengtherror" and leave Code empty. 21 fields parse
            // but lack the serial number, which is field 21. 28 fields with the text "NotANumber"
            // parse without an error.
            var rec = new Code01Model(string.Join("@", full.Take(parts)), ref err);
            Assert.Equal(expectedErr, err);
            Assert.Equal(parts < 21 ? "" : "01", rec.Code);
            Assert.Equal(parts < 22 ? "" : "12345678901234567890", rec.SerialNumber);
            // DevMark is 0 in every row: absent in the short messages, and non-numeric in the long
            // one.
            Assert.Equal(0, rec.DevMark);
        }
    }
}
