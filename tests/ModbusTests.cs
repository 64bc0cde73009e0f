// Jobs J1-J5: Modbus RTU commands and CRC, reply checks, template decoding, command splitting and
// Modbus TCP, through Protocol_Tool.Modbus.
//
// RTU.Analysis keeps a process-wide registry and reads its config file from a folder fixed when the
// type is first touched. These tests never call ReadRTUAnalysisFromTxT on that folder: they point
// the private _savePath at a new empty folder for the call and put it back afterwards. With no file
// to read, the call only merges the six defaults, so it never reaches the duplicate-template
// warning (a modal MsgShow box), whether or not another test loaded the registry before.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using JsonConvertHelper;
using Protocol_Tool;
using Xunit;
using Analysis = Protocol_Tool.Modbus.RTU.Analysis;

namespace MeterBus.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Removes spaces and reads each pair of characters as one hex byte, so "01 03" and "0103"
        /// both give 0x01 0x03. With an odd number of characters the last one is dropped, and any
        /// character that is not hex makes Convert.ToByte throw.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            string s = hex.Replace(" ", "");
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Writes upper-case hex pairs joined by single spaces, the same form the library's
        /// commands take, so results compare directly as text. A null array gives null rather than
        /// throwing.
        /// </summary>
        private static string ToHex(byte[] bytes) => bytes == null ? null : string.Join(" ", bytes.Select(b => b.ToString("X2")));

        /// <summary>The frame followed by its Modbus CRC, low byte first, as the library computes it.</summary>
        private static byte[] WithCrc(string hex) => Modbus.CRC.GetCRC16Datas(Hex(hex));

        // 230.5, 231 and 231.5 as big-endian floats: the reply data of "04 00 C8 00 06" (U1,U2,U3).
        private const string ThreeFloats = "43 66 80 00 43 67 00 00 43 67 80 00";

        /// <summary>
        /// IDs of the six default templates that a read with no config file merges into the
        /// registry. Entry 1 is the template behind "04 00 C8 00 06", which names its three
        /// readings U1,U2,U3.
        /// </summary>
        private static readonly string[] DefaultIds =
        {
            "202212050929207899", "202212050929208349", "202212170929207899",
            "202212170929207900", "202212290929207899", "202212300929207899",
        };

        /// <summary>
        /// The registry's config folder, read and written through reflection. If the private static
        /// field were renamed, GetField would return null and every helper below would throw
        /// NullReferenceException.
        /// </summary>
        private static readonly FieldInfo SavePath =
            typeof(Analysis).GetField("_savePath", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>Runs body with the registry's config folder pointed at a new, empty folder.</summary>
        private static string InEmptyConfigFolder(Action body)
        {
            // A new GUID for each call keeps the folder free of any config file, and so free of
            // saved templates, from earlier runs. The folder is only named here; whatever the body
            // does decides whether it gets created.
            string dir = Path.Combine(Path.GetTempPath(), "h5-modbusrtu-" + Guid.NewGuid().ToString("N"));
            object old = SavePath.GetValue(null);
            SavePath.SetValue(null, dir);
            try
            {
                body();
            }
            finally
            {
                // Restoring in finally means a failing assertion inside body cannot leave later
                // tests reading and writing in the temporary folder.
                SavePath.SetValue(null, old);
            }
            // The folder is returned so a caller can look at what the registry wrote there.
            return dir;
        }

        private static void EnsureDefaults()
        {
            // Registry keys leave out the meter address, so the presence of "04 00 C8 00 06" shows
            // the defaults are already loaded. The read then runs at most once per process, and
            // always against an empty folder.
            if (!Analysis._AnalysisCommandList.ContainsKey("04 00 C8 00 06"))
                InEmptyConfigFolder(() => Analysis.ReadRTUAnalysisFromTxT());
        }

        // ---------------------------------------------------------------- J1

        [Fact]
        public void J1_ReadCommandIsBuiltAndGetsItsCrc()
        {
            string err = "";
            // Builds the frame without its CRC: address, function, then start and count as two
            // bytes each. 0x50 registers is 80.
            string cmd = Modbus.RTU.BuildModbus_16Command("01", "04", "0000", "0050", ref err);
            Assert.Equal("01 04 00 00 00 50", cmd);
            byte[] frame = Modbus.RTU.AddCRC(cmd);
            // The CRC of these six bytes is 0x36F0, appended low byte first as F0 36.
            Assert.Equal("01 04 00 00 00 50 F0 36", ToHex(frame));
            Assert.True(Modbus.CRC.IsCrcOK(frame));
        }

        /// <summary>
        /// In the ByHexAndInt form the count is decimal: "80" becomes 00 50. The other form takes
        /// every field as hex. Each bad field leaves an empty command and its own error text; a
        /// short start such as "0A" gets a different text from one with non-hex characters.
        /// </summary>
        [Theory]
        [InlineData(false, "01", "04", "0000", "0050", "01 04 00 00 00 50", "")]
        [InlineData(true, "01", "03", "000A", "80", "01 03 00 0A 00 50", "")]
        [InlineData(true, "01", "03", "000A", "eighty", "", "指令错误")]
        [InlineData(false, "0G", "04", "0000", "0050", "", "非16进制字符串")]
        [InlineData(false, "01", "4X", "0000", "0050", "", "非16进制字符串")]
        [InlineData(false, "01", "04", "00A0", "0050", "", "指令错误")]
        [InlineData(false, "01", "04", "0000", "12345", "", "指令错误")]
        [InlineData(true, "01", "04", "", "80", "", "指令错误")]
        [InlineData(true, "01", "04", "00ZZ", "80", "", "非16进制字符串")]
        [InlineData(true, "01", "04", "0A", "80", "", "寄存器配置错误")]
        public void J1_CommandBuildersCheckTheirFields(bool byHexAndInt, string addr, string func, string start, string amount, string expected, string expectedErr)
        {
            string err = "";
            string cmd = byHexAndInt
                ? Modbus.RTU.BuildModbus_16CommandByHexAndInt(addr, func, start, amount, ref err)
                : Modbus.RTU.BuildModbus_16Command(addr, func, start, amount, ref err);
            Assert.Equal(expected, cmd);
            Assert.Equal(expectedErr, err);
        }

        [Theory]
        [InlineData("01 03 00 00 00 01", "01 03 00 00 00 01 84 0A")]
        [InlineData("010300000001", "01 03 00 00 00 01 84 0A")]
        [InlineData("01 03 00 0A 00 50", "01 03 00 0A 00 50 65 F4")]
        public void J1_AddCrcAppendsTheCrcLowByteFirst(string cmd, string expected)
        {
            // The string and byte overloads must agree. Spaces in the input do not matter, and the
            // output is always spaced.
            Assert.Equal(expected, ToHex(Modbus.RTU.AddCRC(cmd)));
            byte[] bytes = Hex(cmd);
            Assert.Equal(expected, ToHex(Modbus.RTU.AddCRC(bytes)));
            // Checks that the byte overload leaves the caller's array unchanged and returns a new,
            // longer one.
            Assert.Equal(Hex(cmd), bytes);
        }

        [Fact]
        public void J1_AddCrcRefusesEmptyOrNonHex()
        {
            // Empty, null, or non-hex input gives null and never a frame holding only a CRC.
            Assert.Null(Modbus.RTU.AddCRC(""));
            Assert.Null(Modbus.RTU.AddCRC("zz 01"));
            Assert.Null(Modbus.RTU.AddCRC((string)null));
            Assert.Null(Modbus.RTU.AddCRC(new byte[0]));
        }

        /// <summary>
        /// A single changed byte in the address, data, or either CRC byte fails the check. Frames
        /// of one or two bytes fail as well.
        /// </summary>
        [Theory]
        [InlineData("01 03 00 00 00 01 84 0A", true)]
        [InlineData("00 03 00 00 00 01 84 0A", false)]
        [InlineData("01 03 00 00 00 02 84 0A", false)]
        [InlineData("01 03 00 00 00 01 85 0A", false)]
        [InlineData("01 03 00 00 00 01 84 0B", false)]
        [InlineData("0A 84", false)]
        [InlineData("84", false)]
        public void J1_IsCrcOKFailsOnAnyChangedByte(string frame, bool ok)
        {
            Assert.Equal(ok, Modbus.CRC.IsCrcOK(Hex(frame)));
        }

        // ---------------------------------------------------------------- J2

        [Theory]
        [InlineData("01 01 00 00 00 08", "01 01 01 55", true, true, "")]
        [InlineData("01 02 00 00 00 08", "01 02 01 0F", true, true, "")]
        [InlineData("01 03 00 00 00 01", "01 03 02 00 2A", true, true, "")]
        [InlineData("01 04 00 00 00 01", "01 04 02 00 2A", true, true, "")]
        [InlineData("01 05 00 01 FF 00", "01 05 00 01 FF 00", true, true, "")]
        [InlineData("01 06 00 01 00 03", "01 06 00 01 00 03", true, true, "")]
        [InlineData("01 10 00 0A 00 02 04 11 22 33 44", "01 10 00 0A 00 02", true, true, "")]
        [InlineData("01 03 00 00 00 01", "01 04 02 00 2A", true, false, "")]
        [InlineData("01 03 00 00 00 01", "01 83 02", true, false, "")]
        [InlineData("01 03 00 00 00 01", "01 83 02", false, true, "DLL:noFuncCheck")]
        [InlineData("01 AA 00", "01 55 00", true, true, "")]
        [InlineData("01 AA 00", "01 AA 00", true, false, "")]
        [InlineData("01 07", "01 07 00", true, false, "DLL: funcError")]
        public void J2_RevCheckMatchesTheReplyToTheRequest(string send, string rev, bool checkFunc, bool expected, string expectedMsg)
        {
            // WithCrc gives send and reply valid CRCs, so each result turns only on content. For
            // example, 0x83 is 0x03 with its top bit set: an exception reply. It fails when
            // function codes are checked and passes, with "DLL:noFuncCheck", when they are not.
            Assert.Equal(expected, Modbus.RTU.RevCheck(WithCrc(send), WithCrc(rev), out string err, true, checkFunc));
            Assert.Equal(expectedMsg, err);
        }

        [Theory]
        [InlineData("01 03 02 00 2A 00 00", "DLL: crcError")]
        [InlineData("FF FF", "DLL: lengthError")]
        [InlineData("", "DLL: BuffEmpty")]
        public void J2_RevCheckRefusesBadCrcShortOrEmptyReplies(string rev, string expectedMsg)
        {
            // Checks run on the reply alone: a wrong CRC, a frame too short for its header, and an
            // empty buffer each give their own text.
            Assert.False(Modbus.RTU.RevCheck(Hex("01 03 00 00 00 01 84 0A"), Hex(rev), out string err));
            Assert.Equal(expectedMsg, err);
        }

        [Theory]
        [InlineData("01 03 04 11 22 33 44 C1 C2", true)]
        [InlineData("01 04 02 00 2A C1 C2", true)]
        [InlineData("01 03 04 11 22 33 C1 C2", false)]
        [InlineData("01 03 04 11 22 33 44 55 C1 C2", false)]
        [InlineData("01 83 02 C1 C2", false)]
        [InlineData("01 03 00 C1", false)]
        public void J2_CheckRev0304NeedsReadCodeAndMatchingByteCount(string reply, bool ok)
        {
            // "C1 C2" is not a real CRC, so these rows show that only the read function code and
            // the byte count are judged. The byte at index 2 must equal the number of bytes
            // between the three-byte header and the last two: 04 passes with four bytes and fails
            // with three or five.
            Assert.Equal(ok, Modbus.RTU.CheckRev_0304(Hex(reply)));
        }

        [Theory]
        [InlineData("01 03 04 11 22 33 44 C1 C2", "11 22 33 44", "", "11 22 33 44")]
        [InlineData("0103041122 3344C1C2", "11 22 33 44", "", "11 22 33 44")]
        [InlineData("01 03 00 C1 C2", "", "", "")]
        [InlineData("01 03 C1 C2", "", "DataError", null)]
        public void J2_GetValidDataCutsHeaderAndCrc(string reply, string expectedText, string expectedErr, string expectedBytes)
        {
            string err = "";
            // Cuts the address, function, and count bytes from the front and the two CRC bytes
            // from the end. A zero count gives "" with no error, but a frame with no count byte
            // gives DataError.
            Assert.Equal(expectedText, Modbus.RTU.GetValidData(reply, ref err));
            Assert.Equal(expectedErr, err);
            // err is not reset between the two calls. In the last row it already holds DataError,
            // and the byte overload returns null.
            Assert.Equal(expectedBytes, ToHex(Modbus.RTU.GetValidData(Hex(reply), ref err)));
        }

        // ---------------------------------------------------------------- J3

        [Fact]
        public void J3_ThreeFloatReplyDecodesIntoU1ToU3()
        {
            EnsureDefaults();
            // 0x0C = 12 bytes, which is three floats of two registers each and matches the 6
            // registers asked for in the request.
            string reply = ToHex(WithCrc("01 04 0C " + ThreeFloats));
            string err = "";
            // The registry is searched by the request without its address. The reply's header and
            // CRC are removed before the template splits the data.
            var text = Analysis.AnalysisData("01 04 00 C8 00 06", reply, ref err);
            var bytes = Analysis.AnalysisData("01 04 00 C8 00 06", Hex(reply), ref err);
            var expected = new Dictionary<string, string> { { "U1", "230.5" }, { "U2", "231" }, { "U3", "231.5" } };
            Assert.Equal(expected, text);
            Assert.Equal(expected, bytes);
            Assert.Equal("", err);
        }

        [Fact]
        public void J3_ReadInEmptyFolderLoadsTheSixDefaultsAndWritesThem()
        {
            // Records whether the defaults were already loaded, because that decides whether the
            // read writes the config file.
            bool hadDefaults = Analysis._AnalysisIDList.ContainsKey(DefaultIds[0]);
            bool read = true;
            string dir = InEmptyConfigFolder(() =>
            {
                // false means no config file was found. The six defaults are merged into the
                // registry either way.
                read = Analysis.ReadRTUAnalysisFromTxT();
                // An earlier test already loaded the defaults, so the load had nothing new to save.
                if (hadDefaults)
                    Analysis.SaveAnalysisToTxT();
            });
            // An empty folder is the only case in which a read can report false here.
            Assert.False(read); // no file: defaults only
            foreach (string id in DefaultIds)
                Assert.True(Analysis._AnalysisIDList.ContainsKey(id), id);

            // The writer thread appends the lines in the background.
            string file = Path.Combine(dir, "ModbusRTU.config");
            // A save writes every template in the registry, including ones other tests added, so
            // one line is expected for each entry in _AnalysisList.
            int expectedLines = Analysis._AnalysisList.Count;
            List<string> lines = null;
            // Polls up to 100 times at 50 ms each, about five seconds, until the file exists and
            // holds enough non-empty lines.
            for (int i = 0; i < 100 && (lines == null || lines.Count < expectedLines); i++)
            {
                Thread.Sleep(50);
                lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToList() : null;
            }
            Assert.NotNull(lines);
            Assert.Equal(expectedLines, lines.Count);
            // Each line is one template serialised as JSON. Keying by ID shows that no ID is saved
            // twice, because ToDictionary throws on a duplicate key.
            var saved = lines.Select(l => JsonHelper.ToObj<Analysis>(l)).ToDictionary(a => a._AnalysisID);
            foreach (string id in DefaultIds)
            {
                Analysis mine = Analysis._AnalysisList[Analysis._AnalysisIDList[id]];
                Assert.Equal(mine._AnalysisCommand, saved[id]._AnalysisCommand);
                Assert.Equal(mine._AnalysisReadFormat, saved[id]._AnalysisReadFormat);
            }
            // The saved command carries no address byte and is spaced, whatever form the template
            // was given in.
            Assert.Equal("U1,U2,U3", saved[DefaultIds[1]]._AnalysisReadFormat);
            Assert.Equal("04 00 C8 00 06", saved[DefaultIds[1]]._AnalysisCommand);
        }

        [Fact]
        public void J3_ReadLoadsTemplatesFromTheConfigFile()
        {
            // A template no other test registers, so the load meets no duplicate.
            string line = "{\"_AnalysisID\":\"h5-file-template\",\"_AnalysisName\":\"h5\",\"_AnalysisCommand\":\"047D000002\"," +
                          "\"_AnalysisReadFormat\":\"P,Q\",\"_NumberFormateTpye\":\"uint\",\"_NumberOfRegisters\":\"1\"}";
            // The file path comes from the field as set by InEmptyConfigFolder, because the folder
            // is created only inside the body.
            bool read = false;
            InEmptyConfigFolder(() =>
            {
                string dir = (string)SavePath.GetValue(null);
                Directory.CreateDirectory(dir);
                // The trailing empty line must be skipped by the reader rather than parsed as a
                // template.
                File.WriteAllLines(Path.Combine(dir, "ModbusRTU.config"), new[] { line, "" });
                read = Analysis.ReadRTUAnalysisFromTxT();
            });
            // true once a file was read. The defaults are still merged alongside the file's
            // template.
            Assert.True(read);
            Assert.True(Analysis._AnalysisIDList.ContainsKey(DefaultIds[1]));
            string err = "";
            // The file stored "047D000002" unspaced, yet the spaced request finds it. Decoded as
            // uint with one register, FF FE gives 65534 and 00 05 gives 5.
            var res = Analysis.AnalysisData("01 04 7D 00 00 02", ToHex(WithCrc("01 04 04 FF FE 00 05")), ref err);
            Assert.Equal(new Dictionary<string, string> { { "P", "65534" }, { "Q", "5" } }, res);
        }

        [Fact]
        public void J3_CommandNotInTheRegistryGivesItsErrorText()
        {
            string err = "";
            string reply = ToHex(WithCrc("01 04 0C " + ThreeFloats));
            // No template has command 04 7F 7F 00 06, so both overloads give null and the same
            // error text.
            Assert.Null(Analysis.AnalysisData("01 04 7F 7F 00 06", reply, ref err));
            Assert.Equal("读取指令不在设置范围内", err);
            err = "";
            Assert.Null(Analysis.AnalysisData("01 04 7F 7F 00 06", Hex(reply), ref err));
            Assert.Equal("读取指令不在设置范围内", err);
        }

        [Fact]
        public void J3_TruncatedReplyTextGivesDataError()
        {
            EnsureDefaults();
            string err = "";
            // The reply claims 12 data bytes but carries one and no CRC, so decoding stops with
            // DataError.
            Assert.Null(Analysis.AnalysisData("01 04 00 C8 00 06", "01 04 0C 43", ref err));
            Assert.Equal("DataError", err);
        }

        [Fact]
        public void J3_AddedTemplateDrivesDecodingAndDuplicatesAreRefused()
        {
            var an = new Analysis
            {
                _AnalysisID = "h5-int16-template",
                _AnalysisName = "h5",
                _AnalysisCommand = "047E000003",
                _AnalysisReadFormat = "A,B,C",
                _NumberFormateTpye = "int",
                _NumberOfRegisters = "1",
            };
            // The registry lives for the whole process, so the first add is only asserted when the
            // ID is new.
            if (!Analysis._AnalysisIDList.ContainsKey(an._AnalysisID))
                Assert.True(Analysis.AddNewAnalysisToList(an));
            // A template is refused for a repeated ID even when its command differs.
            Assert.False(Analysis.AddNewAnalysisToList(new Analysis { _AnalysisID = "h5-int16-template", _AnalysisCommand = "04 7E 00 00 04" }));
            // It is also refused for a repeated command under a new ID: lower case and spacing are
            // ignored when commands are compared.
            Assert.False(Analysis.AddNewAnalysisToList(new Analysis { _AnalysisID = "h5-other-id", _AnalysisCommand = "04 7e 00 00 03" }));

            string err = "";
            // As signed 16-bit values, FF FE is -2, 00 05 is 5, and 80 00 is -32768.
            var res = Analysis.AnalysisData("01 04 7E 00 00 03", ToHex(WithCrc("01 04 06 FF FE 00 05 80 00")), ref err);
            Assert.Equal(new Dictionary<string, string> { { "A", "-2" }, { "B", "5" }, { "C", "-32768" } }, res);
        }

        [Theory]
        [InlineData("int", "1", "FF FE", "-2")]
        [InlineData("uint", "1", "FF FE", "65534")]
        [InlineData("int", "2", "FF FF FF FE", "-2")]
        [InlineData("uint", "2", "FF FF FF FE", "4294967294")]
        [InlineData("int", "3", "FF FF FF FF FF FE", "-2")]
        [InlineData("int", "3", "00 00 00 00 01 00", "256")]
        [InlineData("uint", "3", "FF FF FF FF FF FE", "281474976710654")]
        [InlineData("float", "2", "43 66 80 00", "230.5")]
        [InlineData("int", "4", "00 00 00 00 00 00 00 01", "")]
        public void J3_IntAndUintTemplatesReadOneToThreeRegisters(string type, string registers, string data, string expected)
        {
            // Two readings: the second one shows where each slot starts.
            string err = "";
            // Each reading takes registers × 2 bytes. Giving the data twice shows that Y starts
            // exactly where X ends. The overloads take their arguments in different orders: the
            // string overload puts type and registers before err, the byte overload after it.
            var text = Analysis.AnalysisDataDetail(data + " " + data, "X,Y", type, registers, ref err);
            // Three registers form a 48-bit value: unsigned, FF..FE is 2^48 − 2 = 281474976710654;
            // signed it is -2. Four registers give "" for both names.
            var bytes = Analysis.AnalysisDataDetail(Hex(data + data), "X,Y", ref err, type, registers);
            var expectedDic = new Dictionary<string, string> { { "X", expected }, { "Y", expected } };
            Assert.Equal(expectedDic, text);
            Assert.Equal(expectedDic, bytes);
        }

        [Fact]
        public void J3_EmptyNamesKeepTheirSlotRepeatsJoinShortDataFails()
        {
            string err = "";
            // The empty name still uses its four bytes, so U3 reads the third float, 231.5, and
            // not the second.
            Assert.Equal(new Dictionary<string, string> { { "U1", "230.5" }, { "U3", "231.5" } },
                Analysis.AnalysisDataDetail(ThreeFloats, "U1,,U3", "float", "2", ref err));
            // Without a type and register count the result is the same as "float", "2".
            Assert.Equal(new Dictionary<string, string> { { "U1", "230.5" }, { "U3", "231.5" } },
                Analysis.AnalysisDataDetail(ThreeFloats, "U1,,U3", ref err));
            Assert.Equal("", err);
            // A repeated name gets the texts joined.
            Assert.Equal("230.5231", Analysis.AnalysisDataDetail(ThreeFloats, "U1,U1", "float", "2", ref err)["U1"]);
            // Four bytes cannot fill two float slots, so the result is null and err is set. err
            // was "" before this call.
            Assert.Null(Analysis.AnalysisDataDetail("43 66 80 00", "U1,U2", "float", "2", ref err));
            Assert.NotEqual("", err);
        }

        [Fact]
        public void J3_Analysis0464ReadsThirtyFloats()
        {
            // 31 slots of four tokens (the format ends with a comma): U1 first, Freq 30th.
            var tokens = Enumerable.Repeat("00", 124).ToArray();
            "43 66 80 00".Split(' ').CopyTo(tokens, 0);
            "42 48 00 00".Split(' ').CopyTo(tokens, 29 * 4);
            // 124 tokens make 31 slots of four. Slot 0 holds 0x43668000 = 230.5 and slot 29 holds
            // 0x42480000 = 50. All-zero slots read as "0".
            var res = Analysis.Analysis0464(string.Join(" ", tokens));
            Assert.Equal("230.5", res["U1"]);
            Assert.Equal("50", res["Freq"]);
            Assert.Equal("0", res["I1"]);
            // With 120 tokens the last slots index past the array, and the method throws rather
            // than returning an error.
            Assert.Throws<IndexOutOfRangeException>(() => Analysis.Analysis0464(string.Join(" ", tokens.Take(120))));
        }

        [Fact]
        public void J3_FloatNearMaxValueDecodesInFull()
        {
            EnsureDefaults();
            string err = "";
            // 0x7F7FFFFF is float.MaxValue, which comes out as a full string of digits and not in
            // exponent form. The other two readings are 231.7 and 49.98.
            var res = Analysis.AnalysisData("01 04 00 C8 00 06", ToHex(WithCrc("01 04 0C 43 67 B3 33 7F 7F FF FF 42 47 EB 85")), ref err);
            Assert.Equal(new Dictionary<string, string>
                { { "U1", "231.7" }, { "U2", "340282350000000000000000000000000000000" }, { "U3", "49.98" } }, res);
        }

        // ---------------------------------------------------------------- J4

        [Theory]
        [InlineData("01 10 00 0A 00 02 04 11 22 33 44", "01", "10", "00 0A", "00 02", "04 11 22 33 44")]
        [InlineData("01 03 00 0A 00 02", "01", "03", "00 0A", "00 02", "")]
        public void J4_CommandAnalysisSplitsTheFields(string command, string addr, string func, string start, string count, string data)
        {
            // The address, function, start, and count are fixed positions. Everything after the
            // count, including the byte count of an 0x10 write, goes to DataSpan, and DataSpan is
            // "" for a read.
            var res = Modbus.RTU.Tools.CommandAnalysis(command);
            Assert.Equal(addr, res[Modbus.RTU.CommandFormatEnum.MeterAddress]);
            Assert.Equal(func, res[Modbus.RTU.CommandFormatEnum.FunctionCode]);
            Assert.Equal(start, res[Modbus.RTU.CommandFormatEnum.StartAddress]);
            Assert.Equal(count, res[Modbus.RTU.CommandFormatEnum.RegistersNumber]);
            Assert.Equal(data, res[Modbus.RTU.CommandFormatEnum.DataSpan]);
        }

        [Fact]
        public void J4_ShortCommandIsRefusedAndCommandBufGetsTheCrc()
        {
            // Five bytes cannot hold the start and count fields, so the split gives null.
            Assert.Null(Modbus.RTU.Tools.CommandAnalysis("01 03 00 0A 00"));
            // Gives the same frame as AddCRC for this command, and null for empty input.
            Assert.Equal("01 03 00 00 00 01 84 0A", ToHex(Modbus.RTU.Tools.getCommandBuf_Modbus("01 03 00 00 00 01")));
            Assert.Null(Modbus.RTU.Tools.getCommandBuf_Modbus(""));
        }

        // ---------------------------------------------------------------- J5

        [Fact]
        public void J5_TcpFrameIsCheckedAndDecoded()
        {
            EnsureDefaults();
            string err = "";
            // Puts a six-byte header in front of the request: a transaction ID and protocol ID,
            // both zero, then the length 00 06, which counts the six request bytes. No CRC is
            // added.
            byte[] frame = Modbus.TCP.CommandBuilder("01 04 00 C8 00 06", ref err);
            Assert.Equal("00 00 00 00 00 06 01 04 00 C8 00 06", ToHex(frame));
            Assert.Equal(frame, Modbus.TCP.CommandBuilder(Hex("01 04 00 C8 00 06"), ref err));

            // The length 0x0F = 15 counts the unit, function, and count bytes plus 12 bytes of
            // data.
            byte[] reply = Hex("00 00 00 00 00 0F 01 04 0C " + ThreeFloats);
            Assert.True(Modbus.TCP.CheckRev(frame, reply, ref err));
            Assert.True(Modbus.TCP.Analysis.CheckRev(frame, reply, ref err));
            // AnalysisData gives null when err is not empty, as the last test shows, so err is
            // cleared after the checks.
            err = "";
            var res = Modbus.TCP.Analysis.AnalysisData(
                Modbus.TCP.Analysis.GetValidBuffer(frame, ref err), Modbus.TCP.Analysis.GetValidBuffer(reply, ref err), ref err);
            Assert.Equal(new Dictionary<string, string> { { "U1", "230.5" }, { "U2", "231" }, { "U3", "231.5" } }, res);
            Assert.Equal(ThreeFloats, Modbus.TCP.Analysis.GetValidData(ToHex(reply), ref err));
            Assert.Equal("231", Modbus.TCP.Analysis.AnalysisDataDetail(ThreeFloats, "U1,U2", ref err)["U2"]);
            Assert.Equal("", err);
        }

        /// <summary>
        /// 0x7FC00000 is a quiet NaN. The reading is kept as "NaN" and does not stop the readings
        /// after it.
        /// </summary>
        [Fact]
        public void J5_TcpDetailKeepsANaNReading()
        {
            string err = "";
            Assert.Equal(new Dictionary<string, string> { { "U1", "231.7" }, { "U2", "NaN" }, { "U3", "49.98" } },
                Modbus.TCP.Analysis.AnalysisDataDetail("43 67 B3 33 7F C0 00 00 42 47 EB 85", "U1,U2,U3", ref err));
        }

        /// <summary>
        /// An exception reply (0x84) fails with err "". A header with no request part gives
        /// BuffEmpty. A five-byte reply fails and leaves err untouched. Transaction ID 00 07 still
        /// passes, so that ID is not compared with the request's.
        /// </summary>
        [Theory]
        [InlineData("00 00 00 00 00 06 01 84 02", false, "")]
        [InlineData("00 00 00 00 00 06", false, "DLL: BuffEmpty")]
        [InlineData("00 00 00 00 06", false, "x")]
        [InlineData("00 07 00 00 00 03 01 04 02", true, "")]
        public void J5_TcpCheckRevJudgesThePduWithoutCrc(string reply, bool ok, string expectedMsg)
        {
            byte[] frame = Hex("00 00 00 00 00 06 01 04 00 C8 00 06");
            string err = "x";
            // err starts as "x" so the test can tell whether CheckRev changed it.
            Assert.Equal(ok, Modbus.TCP.CheckRev(frame, Hex(reply), ref err));
            Assert.Equal(expectedMsg, err);
            err = "x";
            Assert.Equal(ok, Modbus.TCP.Analysis.CheckRev(frame, Hex(reply), ref err));
        }

        [Theory]
        [InlineData("00 00 00 00 00 05 01 04 02 00 2A", "00 2A", "")]
        [InlineData("00 00 00 00 00 03 01 04 02 2A", "", "DataError")]
        [InlineData("00 00 00 00", "", "DataError")]
        [InlineData("00 00 00 00 00 06 01 04", "", "DataError")]
        public void J5_TcpGetValidDataCutsHeaderAndByteCount(string reply, string expected, string expectedErr)
        {
            string err = "";
            // Drops the six header bytes and the unit, function, and count bytes. A count of 2
            // with only one data byte, or a reply that stops before its count, gives DataError.
            Assert.Equal(expected, Modbus.TCP.Analysis.GetValidData(reply, ref err));
            Assert.Equal(expectedErr, err);
        }

        [Fact]
        public void J5_TcpAnalysisDataNeedsAnEmptyErrorMsg()
        {
            // Leftover text in err makes both methods give null, even for input that would
            // otherwise decode.
            string err = "earlier";
            Assert.Null(Modbus.TCP.Analysis.AnalysisData(Hex("01 04 00 C8 00 06"), Hex("01 04 0C " + ThreeFloats), ref err));
            Assert.Null(Modbus.TCP.Analysis.GetValidBuffer(Hex("00 00 00 00 00"), ref err));
        }
    }
}
