/*
 * Tests of Protocol_Tool.MBus, checked against hand-built M-Bus frames: building request frames,
 * cleaning a received frame down to its inner bytes, and decoding a variable-data reply into named
 * readings or raw record lines. Frames are written as space-separated hex text, turned into bytes
 * by Hex, wrapped by LongFrame where a full long frame is needed, and compared back as text
 * through ToHex. Reply is one variable-data reply whose records are annotated with the values each
 * should decode to. Several tests reuse its 15-byte header through Reply.Substring(0, 44) and
 * append their own records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Protocol_Tool;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>
    /// Jobs J6 (build M-Bus frames), J7 (clean a received frame) and J8 (decode a variable-data
    /// reply) through Protocol_Tool.MBus.
    /// </summary>
    public class MBusTests
    {
        /// <summary>
        /// Empty entries are dropped, so an empty string gives an empty array; the "revBuffer
        /// Error" case depends on this.
        /// </summary>
        private static byte[] Hex(string hex) =>
            hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();

        /// <summary>
        /// A null frame stays null, so a builder that refuses its input still gives a value
        /// Assert.Equal can compare.
        /// </summary>
        private static string ToHex(byte[] bytes) => bytes == null ? null : string.Join(" ", bytes.Select(b => b.ToString("X2")));

        /// <summary>
        /// 68 L L 68, then C A CI and the data, the checksum over C to the last data byte, 16.
        /// </summary>
        private static byte[] LongFrame(string cACiAndData)
        {
            // The checksum is the low byte of the sum of every body byte: "53 01 A3 01" sums to
            // 0xF8, the checksum expected in the J6 test.
            byte[] body = Hex(cACiAndData);
            // The length goes in both L bytes and is cast to a byte, so a body longer than 255
            // bytes would get a wrong L; the tests keep every body within 255.
            return new byte[] { 0x68, (byte)body.Length, (byte)body.Length, 0x68 }
                .Concat(body)
                .Concat(new[] { (byte)body.Sum(b => b), (byte)0x16 })
                .ToArray();
        }

        // C 08 (RSP_UD), address 05, CI 72; header: ident 12345678, manufacturer, version 01,
        // medium 02 (electricity), access 05, status 00, signature 0000.
        private const string Reply =
            "08 05 72 78 56 34 12 2D 2C 01 02 05 00 00 00 " +
            "04 FD C8 01 01 09 00 00 " +      // U1: 2305 x 10^-1 V
            "04 FD D9 01 03 14 00 00 " +      // I1: 5123 x 10^-3 A
            "04 2B 9C 04 00 00 " +            // PT: 1180 W
            "0C 84 00 45 23 01 00 " +         // Totalkwh: BCD 00012345 x 10 Wh
            "0C 84 3B 00 00 01 00 " +         // ImportkWh: BCD 00010000 x 10 Wh
            "0C 84 3C 45 23 00 00 " +         // ExportkWh: BCD 00002345 x 10 Wh
            "8C 10 84 00 00 60 00 00 " +      // TotalkwhT1: tariff 1, BCD 00006000 x 10 Wh
            "0C 84 80 72 00 01 00 00 " +      // ResetTotalkWh: BCD 00000100 x 10 Wh
            "14 AB 73 C4 09 00 00 " +         // MaxPowerDemand: maximum, 2500 W
            "2F 0F AA BB";                    // fill byte, then manufacturer data

        #region J6 构建指令

        [Fact]
        public void J6_SendCommandBuild_WrapsAPayloadIntoALongFrame()
        {
            string errorMsg = "";
            // The expected frame ends F8 16, because 0x53 + 0x01 + 0xA3 + 0x01 = 0xF8.
            byte[] frame = MBus.SendCommandBuild(Hex("53 01 A3 01"), ref errorMsg);
            Assert.Equal("68 04 04 68 53 01 A3 01 F8 16", ToHex(frame));
        }

        [Theory]
        [InlineData("one byte", "E5")]
        [InlineData("ReadOutClass2", "10 7B 05 80 16")]
        [InlineData("SetBaudrate", "68 03 03 68 53 05 BD 15 16")]
        [InlineData("SetCT1", "68 05 05 68 53 05 A7 50 00 4F 16")]
        [InlineData("SetTime", "68 09 09 68 53 05 A2 15 01 00 10 00 60 80 16")]
        public void Builders_GiveTheirFrames(string builder, string expected)
        {
            string errorMsg = "";
            byte[] frame = null;
            switch (builder)
            {
                // A lone E5 payload is expected back unwrapped, as the single-byte frame, not
                // inside 68 L L 68.
                case "one byte": frame = MBus.SendCommandBuild(new byte[] { 0xE5 }, ref errorMsg); break;
                case "ReadOutClass2": frame = MBus.ReadCommandBuilder.ReadOutClass2(5, ref errorMsg); break;
                // In the expected SetBaudrate frame, 0x53 + 0x05 + 0xBD = 0x115, so the checksum
                // byte is 15.
                case "SetBaudrate": frame = MBus.SetCommandBuilder.SetBaudrate(5, "9600", ref errorMsg); break;
                case "SetCT1": frame = MBus.SetCommandBuilder.SetCT1(5, "50", ref errorMsg); break;
                case "SetTime": frame = MBus.SetCommandBuilder.SetTime(5, 15, 1, 10, 60, ref errorMsg); break;
            }
            Assert.Equal(expected, ToHex(frame));
        }

        [Fact]
        public void SendCommandBuild_FramesUpTo255Bytes()
        {
            string errorMsg = "";
            // 255 bytes is the most the single L byte can count; 256 bytes must be refused with a
            // null frame.
            byte[] frame = MBus.SendCommandBuild(new byte[255], ref errorMsg);
            Assert.Equal("68 FF FF 68", ToHex(frame.Take(4).ToArray()));
            Assert.Null(MBus.SendCommandBuild(new byte[256], ref errorMsg));
            Assert.Equal("bufLengthError", errorMsg);
        }

        [Theory]
        [InlineData("SetBaudrate", "this baud rate is not supported")]
        [InlineData("SetCT1", "CT1 Value Error")]
        [InlineData("null payload", "bufError")]
        [InlineData("empty payload", "bufLengthError")]
        public void Builders_RefuseBadInput(string call, string expectedMsg)
        {
            string errorMsg = "";
            byte[] frame = null;
            switch (call)
            {
                // 14400 is a rate SetBaudrate is expected to refuse, and 12345 a value SetCT1 is
                // expected to refuse; both give null and their message.
                case "SetBaudrate": frame = MBus.SetCommandBuilder.SetBaudrate(5, "14400", ref errorMsg); break;
                case "SetCT1": frame = MBus.SetCommandBuilder.SetCT1(5, "12345", ref errorMsg); break;
                case "null payload": frame = MBus.SendCommandBuild(null, ref errorMsg); break;
                case "empty payload": frame = MBus.SendCommandBuild(new byte[0], ref errorMsg); break;
            }
            Assert.Null(frame);
            Assert.Equal(expectedMsg, errorMsg);
        }

        #endregion

        #region J7 数据清洗

        [Fact]
        public void J7_ReadDataCleaning_KeepsTheLongFramePayload()
        {
            string errorMsg = "";
            // Cleaning a long frame must give exactly C, A, CI and the data, with the 68 L L 68
            // start and the checksum and stop bytes removed.
            byte[] payload = MBus.Analysis.ReadDataCleaning(LongFrame(Reply), ref errorMsg);
            Assert.Equal(Reply, ToHex(payload));
        }

        [Fact]
        public void ReadDataCleaning_KeepsAFrameOfTheLongestLength()
        {
            // The 44 characters are the 15 header bytes; 240 fill bytes 2F bring the body to 255,
            // so L is FF.
            string body = Reply.Substring(0, 44) + string.Concat(Enumerable.Repeat(" 2F", 240));
            string errorMsg = "";
            Assert.Equal(body, ToHex(MBus.Analysis.ReadDataCleaning(LongFrame(body), ref errorMsg)));
        }

        [Theory]
        [InlineData("10 7B 05 80 16", "7B 05")]
        [InlineData("E5", "E5")]
        public void ReadDataCleaning_KeepsTheInnerBytes(string frame, string expected)
        {
            string errorMsg = "";
            // A short frame 10 C A CS 16 is expected to keep its C and A bytes, and a single E5 to
            // stay as it is.
            Assert.Equal(expected, ToHex(MBus.Analysis.ReadDataCleaning(Hex(frame), ref errorMsg)));
        }

        [Theory]
        [InlineData("68 04 04 68 53 01 A3 01 F9 16", "CheckSumError")]
        [InlineData("10 7B 05 81 16", "CheckSumError")]
        [InlineData("68 04 05 68 53 01 A3 01 F8 16", "CountError")]
        [InlineData("68 04 04 68 53 01 A3 01 F8 17", "DataLengthError")]
        [InlineData("", "revBuffer Error")]
        public void ReadDataCleaning_RefusesBadFrames(string frame, string expectedMsg)
        {
            string errorMsg = "";
            // Each bad frame gives null, and the message names the first check it fails: checksum,
            // unequal L bytes, a stop byte other than 16, or an empty buffer.
            Assert.Null(MBus.Analysis.ReadDataCleaning(Hex(frame), ref errorMsg));
            Assert.Equal(expectedMsg, errorMsg);
        }

        #endregion

        #region J8 数据解析

        [Fact]
        public void J8_AnalysisDataDetail_GivesTheAskedReadings()
        {
            string errorMsg = "";
            // The keys come back in the order they are asked for, not in the order of the records
            // in the frame.
            Dictionary<string, string> result = MBus.Analysis.AnalysisDataDetail(LongFrame(Reply), "U1,I1,PT,Totalkwh,ExportkWh", ref errorMsg);

            Assert.Equal("", errorMsg);
            Assert.Equal(new[] { "U1", "I1", "PT", "Totalkwh", "ExportkWh" }, result.Keys.ToArray());
            // Each value is the record's number times its power of ten, for example 2305 × 10^-1 =
            // 230.5 and BCD 12345 × 10 Wh = 123.45 kWh.
            Assert.Equal(new[] { "230.5", "5.123", "1180", "123.45", "23.45" }, result.Values.ToArray());
        }

        /// <summary>
        /// An empty param returns every reading the switch knows, so each record's key is checked:
        /// tariff, resettable, demand, maximum and the import / export / total qualifiers.
        /// </summary>
        [Fact]
        public void AnalysisDataDetail_ClassifiesEveryRecord()
        {
            string errorMsg = "";
            // P1 is expected with the same value as PT, so one record fills two keys.
            Dictionary<string, string> result = MBus.Analysis.AnalysisDataDetail(LongFrame(Reply), "", ref errorMsg);

            Assert.Equal(new Dictionary<string, string>
            {
                { "U1", "230.5" }, { "I1", "5.123" }, { "PT", "1180" }, { "Totalkwh", "123.45" },
                { "ImportkWh", "100" }, { "ExportkWh", "23.45" }, { "TotalkwhT1", "60" },
                { "ResetTotalkWh", "1" }, { "MaxPowerDemand", "2500" }, { "P1", "1180" },
            }, result);
        }

        [Fact]
        public void AnalysisRawData_ListsOneLinePerRecord()
        {
            string errorMsg = "";
            // Each line holds the record's description, then a bar, then its raw value; BCD values
            // keep their leading zeros.
            List<string> lines = MBus.Analysis.AnalysisRawData(LongFrame(Reply), ref errorMsg);

            Assert.Equal(new[]
            {
                "Instantaneous Voltage_V E-1 L1 Tariff 0 Storage 0|2305",
                "Instantaneous Current_A E-3 L1 Tariff 0 Storage 0|5123",
                "Instantaneous Power_W Tariff 0 Storage 0|1180",
                "Instantaneous ActiveEnergy_Wh E1 Total Tariff 0 Storage 0|00012345",
                "Instantaneous ActiveEnergy_Wh E1 Import Tariff 0 Storage 0|00010000",
                "Instantaneous ActiveEnergy_Wh E1 Export Tariff 0 Storage 0|00002345",
                "Instantaneous ActiveEnergy_Wh E1 Total Tariff 1 Storage 0|00006000",
                "Instantaneous ActiveEnergy_Wh E1 Total ResettableEnergy Tariff 0 Storage 0|00000100",
                "Maximum Power_W Demand Tariff 0 Storage 0|2500",
            }, lines);
        }

        [Theory]
        [InlineData("U1,HardwareSerialNumberP1")]
        [InlineData("U1,HardwareSerialNumberP1,HardwareSerialNumberTotal")]
        public void J8_AskingForTheHardwareSerialNumberKeepsTheOtherReadings(string param)
        {
            string errorMsg = "";
            // Asking for hardware serial number keys must not stop the decoding of the other
            // readings.
            Dictionary<string, string> result = MBus.Analysis.AnalysisDataDetail(LongFrame(Reply), param, ref errorMsg);
            Assert.Equal("230.5", result["U1"]);
            // HardwareSerialNumberTotal is present with an empty value in both cases, also when
            // only HardwareSerialNumberP1 is asked for.
            Assert.Equal("", result["HardwareSerialNumberTotal"]);
        }

        /// <summary>
        /// Variable-length binary values (E3, E5) are read lowest byte first and keep their sign.
        /// </summary>
        [Fact]
        public void J8_VariableLengthBinaryValuesReadLowestByteFirst()
        {
            string errorMsg = "";
            // The bytes 64 FF FF, read lowest first, give 0xFFFF64, which as a signed 24-bit value
            // is -156; 9C 04 00 00 00 gives 0x049C = 1180.
            List<string> lines = MBus.Analysis.AnalysisRawData(LongFrame(Reply.Substring(0, 44) + " 0D 2B E3 64 FF FF 0D 2B E5 9C 04 00 00 00"), ref errorMsg);
            Assert.Equal(new[] { "-156", "1180" }, lines.Select(l => l.Split('|')[1]));
        }

        /// <summary>
        /// A stored (historic) value and a sub-unit's value are listed but are not the reading.
        /// </summary>
        [Fact]
        public void AnalysisDataDetail_TakesOnlyTheCurrentValueOfTheMeter()
        {
            // The same import record appears three times: as the current value (40 E2 01 00 =
            // 123456 Wh), with storage 1, and for a sub-unit; only the first may become the
            // reading.
            byte[] frame = LongFrame(Reply.Substring(0, 44) + " 04 83 3B 40 E2 01 00 44 83 3B 10 27 00 00 84 40 83 3B 20 4E 00 00");
            string errorMsg = "";

            // 123456 Wh at 10^0 gives 123.456 kWh, so the stored value 10000 and the sub-unit's
            // 20000 must both be skipped.
            Assert.Equal("123.456", MBus.Analysis.AnalysisDataDetail(frame, "ImportkWh", ref errorMsg)["ImportkWh"]);
            Assert.Equal(new[]
            {
                "Instantaneous ActiveEnergy_Wh Import Tariff 0 Storage 0|123456",
                "Instantaneous ActiveEnergy_Wh Import Tariff 0 Storage 1|10000",
                "Instantaneous ActiveEnergy_Wh Import Tariff 0 Storage 0|20000",
            }, MBus.Analysis.AnalysisRawData(frame, ref errorMsg));
        }

        [Theory]
        [InlineData("bad checksum", "CheckSumError")]
        [InlineData("wrong stop byte", "DataLengthError")]
        [InlineData("unequal L", "CountError")]
        [InlineData("ack", "Data Error")]
        [InlineData("other CI", "CI Error")]
        public void Analysis_RefusesWhatIsNotAVariableDataReply(string frameKind, string expectedMsg)
        {
            // CI 78 is a valid long frame without the variable-data CI, so it reaches the CI check
            // and fails it.
            byte[] frame = frameKind == "ack" ? new byte[] { 0xE5 }
                : frameKind == "other CI" ? LongFrame("08 05 78")
                : LongFrame(Reply);
            // The last two bytes are the checksum and the stop byte; frame[2] is the second L,
            // which then no longer equals the first.
            if (frameKind == "bad checksum") frame[frame.Length - 2]++;
            if (frameKind == "wrong stop byte") frame[frame.Length - 1]++;
            if (frameKind == "unequal L") frame[2]++;

            string detailMsg = "", rawMsg = "";
            // Both decoding calls must refuse the same frames with the same messages, so each gets
            // its own message string.
            Assert.Null(MBus.Analysis.AnalysisDataDetail(frame, "U1", ref detailMsg));
            Assert.Null(MBus.Analysis.AnalysisRawData(frame, ref rawMsg));
            Assert.Equal(expectedMsg, detailMsg);
            Assert.Equal(expectedMsg, rawMsg);
        }

        #endregion
    }
}
