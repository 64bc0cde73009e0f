// Jobs J11-J16: JSON, text and binary files, dictionaries, enums and debouncing, through the
// library's own classes as a caller uses them. Files go to a fresh temp folder per test; the
// library joins paths with backslashes, so these tests run with MONO_IOMAP=all.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JsonConvertHelper;
using SYS_BasicConfig;
using SYS_Tools;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and its own
    /// saved copy of the BasicConfig statics.
    /// </summary>
    public class HelperJobsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "h1jobs_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These four statics are process-wide; they are copied when the instance is built and put
        /// back in Dispose.
        /// </summary>
        private readonly EditTypeEnum oldEdit = BasicConfig.SysEditType;
        private readonly Language oldLang = BasicConfig.SysLanguage;
        private readonly string oldLogPath = BasicConfig.SysLogPath;
        private readonly string oldStart = BasicConfig.SysStartTime;

        public HelperJobsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            BasicConfig.SysEditType = oldEdit;
            BasicConfig.SysLanguage = oldLang;
            BasicConfig.SysLogPath = oldLogPath;
            BasicConfig.SysStartTime = oldStart;
            // Failures are ignored, since the background writer may still hold a file in the
            // folder.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // Text writes are queued for a background thread: wait, bounded, until the file holds
        // what is wanted.
        private static List<string> WaitForLines(string file, Func<List<string>, bool> done)
        {
            List<string> lines = new List<string>();
            // At most 100 tries, 50 ms apart, so about 5 s.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        lines = File.ReadAllLines(file).ToList();
                        if (done(lines))
                            return lines;
                    }
                }
                catch (IOException) { }
                Thread.Sleep(50);
            }
            // Gives back the last lines read, even if they never satisfied done, so the caller's
            // assertion shows what the file held.
            return lines;
        }

        // The writer drains the queue in order: once a record queued after some entries is on
        // disk, those entries have been handled.
        private void FlushWriter()
        {
            // A unique mark cannot be mistaken for a line left by an earlier write.
            string mark = "mark" + Guid.NewGuid().ToString("N");
            File_Operations.RecordToFile(mark, dir, "\\flush.txt");
            Assert.Contains(mark, WaitForLines(Path.Combine(dir, "flush.txt"), l => l.Contains(mark)));
        }

        /// <summary>
        /// Public settable properties are all the JSON round trip needs. 230.5 is exactly
        /// representable as a float, so the exact equality below holds.
        /// </summary>
        public class Reading
        {
            public string Name { get; set; }
            public float Value { get; set; }
            public List<int> Registers { get; set; }
        }

        #region J11 JSON

        [Fact]
        public void J11_JsonHelper_RoundTripsAnObject()
        {
            Reading r = new Reading { Name = "U1", Value = 230.5f, Registers = new List<int> { 0, 2 } };

            // Two routes are checked: ToJson with ToObj, and ToJsonStr with JSONStrToObj.
            string json = JsonHelper.ToJson(r);
            Reading back = json.ToObj<Reading>();
            Reading back2 = r.ToJsonStr().JSONStrToObj<Reading>();

            // The JSON is compact, with no space after the colon.
            Assert.Contains("\"Name\":\"U1\"", json);
            foreach (Reading b in new[] { back, back2 })
            {
                Assert.Equal("U1", b.Name);
                Assert.Equal(230.5f, b.Value);
                Assert.Equal(new List<int> { 0, 2 }, b.Registers);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void J11_JsonHelper_RejectsEmptyInput(string json)
        {
            // Null and "" input both give ArgumentException with "JsonEmpty"; a null object gives
            // "ObjEmpty" from both serialisers.
            Assert.Equal("JsonEmpty", Assert.Throws<ArgumentException>(() => json.ToObj<Reading>()).Message);
            Assert.Equal("JsonEmpty", Assert.Throws<ArgumentException>(() => json.JSONStrToObj<Reading>()).Message);
            Assert.Equal("ObjEmpty", Assert.Throws<ArgumentException>(() => JsonHelper.ToJson(null)).Message);
            Assert.Equal("ObjEmpty", Assert.Throws<ArgumentException>(() => JsonHelper.ToJsonStr(null)).Message);
        }

        [Fact]
        public void J11_DynamicJson_ReadsObjectsAndGivesUpOnArrays()
        {
            dynamic dy = Dynamic_Json.FromJson("{\"Name\":\"U1\",\"Value\":2}");
            Assert.Equal("U1", (string)dy.Name);
            // The number is read through the dynamic object and cast to int.
            Assert.Equal(2, (int)dy.Value);
            string json = Dynamic_Json.ToJson(new Reading { Name = "I1" });
            Assert.Equal("I1", (string)((dynamic)Dynamic_Json.FromJson(json)).Name);

            // Only JSON objects are handled: an array gives null or "" instead of throwing.
            Assert.Null(Dynamic_Json.FromJson("[1,2]"));
            // Null input also gives null instead of throwing.
            Assert.Null(Dynamic_Json.FromJson(null));
            Assert.Equal("", Dynamic_Json.ToJson(new[] { 1, 2 }));
        }

        #endregion

        #region J12 text files

        [Fact]
        public void J12_Log_InFormalProductionWritesLineIntoStartTimeLogFile()
        {
            BasicConfig.SysEditType = EditTypeEnum.FormalProduction;
            BasicConfig.SysLogPath = dir;
            // An empty start time makes the first Log call fill it in.
            BasicConfig.SysStartTime = "";

            File_Operations.Log("meter 01 read");

            // An empty start time is filled in by the first log call and names the file.
            Assert.NotEqual("", BasicConfig.SysStartTime);
            // The file name is "log_", then the start time, then ".log".
            string file = Path.Combine(dir, "log_" + BasicConfig.SysStartTime + ".log");
            List<string> lines = WaitForLines(file, l => l.Count > 0);
            Assert.Single(lines);
            // The line is a bracketed stamp (eight date digits, then hours, minutes, seconds and
            // milliseconds) followed directly by the message.
            Assert.Matches(@"^\[\d{8} \d{2}:\d{2}:\d{2}:\d{3}\]meter 01 read$", lines[0]);
        }

        [Theory]
        [InlineData(EditTypeEnum.FormalProduction, Language.English, "", true, false)]
        [InlineData(EditTypeEnum.FormalProduction, Language.English, "error", false, true)]
        [InlineData(EditTypeEnum.Debug, Language.Chinese, "", false, false)]
        [InlineData(EditTypeEnum.Debug, Language.Chinese, "error", false, true)]
        [InlineData(EditTypeEnum.Debug, Language.English, "error", false, false)]
        [InlineData(EditTypeEnum.Debug, Language.Chinese, "Error", false, false)]
        public void J12_Log_FiltersByEditTypeAndLanguage(EditTypeEnum edit, Language lang, string logType, bool inGeneral, bool inError)
        {
            // The rows encode the rule. In FormalProduction an untyped entry goes to the general
            // log and "error" only to the error subfolder. In Debug only a Chinese "error" entry
            // is written, and "Error" with a capital never is, so the type is matched
            // case-sensitively.
            BasicConfig.SysEditType = edit;
            BasicConfig.SysLanguage = lang;
            BasicConfig.SysLogPath = dir;
            // A fixed start time makes the file names known in advance.
            BasicConfig.SysStartTime = "t1";

            if (logType.Length == 0)
                File_Operations.Log("entry");
            else
                File_Operations.Log("entry", logType);
            // Without flushing, a missing file could simply mean the entry had not been written
            // yet.
            FlushWriter();

            Assert.Equal(inGeneral, File.Exists(Path.Combine(dir, "log_t1.log")));
            Assert.Equal(inError, File.Exists(Path.Combine(dir, "error", "log_t1.log")));
        }

        [Fact]
        public void J12_RecordAndConfig_AreWrittenBareAndReadBack()
        {
            File_Operations.RecordToFile("r1,01 03", dir, "\\rec.txt");
            // Both calls end up in the same file, in order, as the line check below shows.
            File_Operations.RecordToFile("r2", dir, "\\rec.txt", false);
            Assert.True(File_Operations.SaveConfigToFile("{\"a\":1}", dir, "\\cfg.json"));
            WaitForLines(Path.Combine(dir, "cfg.json"), l => l.Count == 1);
            WaitForLines(Path.Combine(dir, "rec.txt"), l => l.Count == 2);

            Assert.True(File_Operations.IsFileExists(dir, "\\rec.txt"));
            Assert.Equal(new List<string> { "r1,01 03", "r2" }, File_Operations.ReadFile(dir, "\\rec.txt"));
            // The lines are joined with nothing between them.
            Assert.Equal("r1,01 03r2", File_Operations.ReadTxTContent(dir, "\\rec.txt"));
            Assert.Equal("{\"a\":1}", File_Operations.ReadTxTContent(dir, "\\cfg.json"));

            // A missing file: the line reader gives null, the text reader "".
            Assert.False(File_Operations.IsFileExists(dir, "\\none.txt"));
            Assert.Null(File_Operations.ReadFile(dir, "\\none.txt"));
            Assert.Equal("", File_Operations.ReadTxTContent(dir, "\\none.txt"));
        }

        [Fact]
        public void J12_Record_IntoAHeldFileLeavesLaterWritesGoing()
        {
            // FileShare.None keeps the library from opening the file while the using block lasts.
            using (File.Open(Path.Combine(dir, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                File_Operations.RecordToFile("r1", dir, "\\held.txt");
                // The record into the held file cannot land. The test passes only if the writer
                // still writes the later flush mark.
                FlushWriter();
            }
        }

        [Fact]
        public void J12_BackUpFile_CopiesIntoStampedBackupFile()
        {
            File.WriteAllText(Path.Combine(dir, "cfg.json"), "v1");

            Assert.True(File_Operations.BackUpFile(dir, "\\cfg.json"));

            string[] copies = Directory.GetFiles(Path.Combine(dir, "backup"));
            Assert.Single(copies);
            // The copy is named after the original, then 18 digits, then ".back", and is put in
            // the backup subfolder; the original stays.
            Assert.Matches(@"^cfg\.json\.\d{18}\.back$", Path.GetFileName(copies[0]));
            Assert.Equal("v1", File.ReadAllText(copies[0]));
            Assert.True(File.Exists(Path.Combine(dir, "cfg.json")));
        }

        [Fact]
        public void J12_TempFile_MovesToBackAndRecoveryRestoresIt()
        {
            string file = Path.Combine(dir, "data.txt");
            string back = file + ".back";
            File.WriteAllText(file, "v1");
            File.WriteAllText(back, "old");

            // The existing .back file, holding "old", is replaced by the moved file.
            Assert.True(File_Operations.TempFile(dir, "\\data.txt"));
            Assert.False(File.Exists(file));
            Assert.Equal("v1", File.ReadAllText(back));

            // A half-written new file is replaced by the kept copy, which stays.
            File.WriteAllText(file, "broken");
            Assert.True(File_Operations.TempFileRecovery(dir, "\\data.txt"));
            Assert.Equal("v1", File.ReadAllText(file));
            Assert.True(File.Exists(back));

            Assert.True(File_Operations.ClearTempFile(dir, "\\data.txt"));
            Assert.False(File.Exists(back));
        }

        [Fact]
        public void J12_CopyFile_DoesNotOverwriteAndDeleteOfMissingFileSucceeds()
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");

            // CopyFile returns false when the target already exists and leaves it unchanged. The
            // four-argument form copies into a folder that does not yet exist.
            Assert.False(File_Operations.CopyFile(dir, "\\a.txt", "\\b.txt"));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "b.txt")));
            Assert.True(File_Operations.CopyFile(dir, "\\a.txt", dir + "\\sub", "\\c.txt"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "sub", "c.txt")));
            Assert.True(File_Operations.DeleteFile(dir, "\\a.txt"));
            Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
            // Deleting a file that is already gone still returns true.
            Assert.True(File_Operations.DeleteFile(dir, "\\a.txt"));
        }

        [Theory]
        [InlineData(@"c:\123\t", true)]
        [InlineData(@"c:\", true)]
        [InlineData(@"D:\数据\log (1)\", true)]
        [InlineData(@"c:123", false)]
        [InlineData(@"log\t", false)]
        [InlineData(@"c:\a/b", false)]
        [InlineData(@"c:\a|b", false)]
        // Fails only at its last character: refused at once, not after endless backtracking.
        [InlineData(@"c:\aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/", false)]
        public void J12_IsValidFolderPath(string path, bool valid)
        {
            // Valid paths are a drive letter, a colon and a backslash, then names that may contain
            // spaces, parentheses or non-ASCII text, with or without a final backslash. A path
            // without the backslash, a relative path, or one containing '/' or '|' is refused.
            Assert.Equal(valid, File_Operations.IsValidFolderPath(path));
        }

        #endregion

        #region J13 binary records

        [Fact]
        public void J13_BinaryRecord_DecodesBackThroughAnalysisBin()
        {
            // The last argument true writes the record in binary form.
            File_Operations.RecordToFile("meter A#01,null,0a0b", dir, "\\rec.txt", true);
            File_Operations.RecordToFile("meter B#FF", dir, "\\rec.txt", true);

            // Written at once, into the Bin subfolder under a .bin name.
            byte[] raw = File_Operations.BinaryFile.ReadBinaryFile(dir + "\\Bin", "\\rec.bin");
            List<string> records = File_Operations.BinaryFile.AnalysisBin(raw);

            Assert.Equal(2, records.Count);
            // In the decoded record "null" becomes 00, "0a0b" becomes "0A 0B", and each record
            // starts with six digits and a colon.
            Assert.Matches(@"^\d{6}:meter A#01,00,0A 0B$", records[0]);
            Assert.Matches(@"^\d{6}:meter B#FF$", records[1]);
            // The sixteen bytes from offset 15 hold the values 01, 00 and 0A 0B, each followed by
            // three 0x7C, and the record's closing three 0x26: the "|||" and "&&&" marks that
            // AnalysisBin splits on.
            Assert.Equal(new byte[] { 0x01, 0x7C, 0x7C, 0x7C, 0x00, 0x7C, 0x7C, 0x7C, 0x0A, 0x0B, 0x7C, 0x7C, 0x7C, 0x26, 0x26, 0x26 },
                raw.Skip(15).Take(16).ToArray());
        }

        [Fact]
        public void J13_ReadBinaryFile_LeavesTheFileFreeForTheNextRecord()
        {
            Assert.True(File_Operations.BinaryFile.OutputBinaryToFile("MeterA#01", dir, "\\rec.txt"));
            File_Operations.BinaryFile.ReadBinaryFile(dir + "\\Bin", "\\rec.bin");
            // This second write succeeds only if ReadBinaryFile let go of the file.
            Assert.True(File_Operations.BinaryFile.OutputBinaryToFile("MeterB#02", dir, "\\rec.txt"));
        }

        [Theory]
        // The data text also found in the label, or the label being the data text.
        [InlineData("Meter01#01")]
        [InlineData("AB#AB")]
        // Characters of more than one byte in the label.
        [InlineData("电表#01")]
        public void J13_BinaryRecord_ReadsBackTheLabelAsWritten(string msg)
        {
            File_Operations.BinaryFile.OutputBinaryToFile(msg, dir, "\\rec.txt");
            List<string> records = File_Operations.BinaryFile.AnalysisBin(File_Operations.BinaryFile.ReadBinaryFile(dir + "\\Bin", "\\rec.bin"));
            Assert.Matches(@"^\d{6}:" + msg + "$", Assert.Single(records));
        }

        [Theory]
        // Bytes after the last &&& are an unfinished record and are left out.
        [InlineData("A#|||&&&B#", new[] { "A#" })]
        // An & within the last two bytes ends the look-ahead past the end: the whole result is null.
        [InlineData("A#|||&&&&", null)]
        public void J13_AnalysisBin_SplitsOnlyFinishedRecords(string text, string[] expected)
        {
            // The test bytes are made with Encoding.Default, the same encoding the expected
            // records are written in.
            List<string> records = File_Operations.BinaryFile.AnalysisBin(System.Text.Encoding.Default.GetBytes(text));
            // In the second row the expected value is the null list itself, not an empty list.
            Assert.Equal(expected, records);
        }

        [Fact]
        public void J13_WriteBinaryFileGeneric_ReplacesFileAndReadsBack()
        {
            string err = "";
            Assert.True(File_Operations.BinaryFile.WriteBinaryFileGeneric(dir + "\\gen", "\\a.bin", new byte[] { 1, 2, 3, 4 }, ref err));
            // The second write replaces the file's content; it does not append.
            Assert.True(File_Operations.BinaryFile.WriteBinaryFileGeneric(dir + "\\gen", "\\a.bin", new byte[] { 9, 8 }, ref err));

            Assert.Equal(new byte[] { 9, 8 }, File_Operations.BinaryFile.ReadBinaryFileGeneric(dir + "\\gen", "\\a.bin"));
            Assert.Equal(new byte[] { 9, 8 }, File_Operations.BinaryFile.ReadBinaryFile(dir + "\\gen", "\\a.bin"));
            Assert.Equal("", err);
            // A missing file throws an IOException subtype instead of returning null.
            Assert.ThrowsAny<IOException>(() => File_Operations.BinaryFile.ReadBinaryFileGeneric(dir, "\\none.bin"));
        }

        #endregion

        #region J14 J15 J16

        [Fact]
        public void J14_MergeDictionary_SecondWinsAndFirstIsChangedInPlace()
        {
            var first = new Dictionary<string, string> { { "U1", "1" }, { "I1", "2" } };
            var second = new Dictionary<string, string> { { "I1", "5" }, { "P1", "3" } };

            // For the shared key I1 the second dictionary's value 5 wins over 1.
            var merged = Dictionary_Operations.MergeDictionary(first, second);

            Assert.Same(first, merged);
            Assert.Equal(new Dictionary<string, string> { { "U1", "1" }, { "I1", "5" }, { "P1", "3" } }, merged);
            // With a null first argument, the result has the second dictionary's contents; with a
            // null second argument, the first is returned as it is.
            Assert.Equal(second, Dictionary_Operations.MergeDictionary(null, second));
            Assert.Same(first, Dictionary_Operations.MergeDictionary(first, null));
        }

        [Fact]
        public void J15_ToEnum_ParsesMemberName()
        {
            // Parsing uses the member's exact name.
            Assert.Equal(EditTypeEnum.FormalProduction, "FormalProduction".ToEnum<EditTypeEnum>());
            Assert.Equal(DayOfWeek.Friday, "Friday".ToEnum<DayOfWeek>());
        }

        [Theory]
        [InlineData("friday", typeof(ArgumentException))]
        [InlineData("Noday", typeof(ArgumentException))]
        [InlineData(null, typeof(ArgumentNullException))]
        public void J15_ToEnum_ThrowsOnUnknownText(string text, Type error)
        {
            // Matching is case-sensitive, so "friday" throws; null throws ArgumentNullException.
            Assert.IsType(error, Record.Exception(() => text.ToEnum<DayOfWeek>()));
        }

        [Fact]
        public void J16_Debounce_RunsOnlyTheLastOfQuickCalls()
        {
            var ran = new List<int>();
            var d = new DebounceDispatcher();

            for (int i = 1; i <= 3; i++)
            {
                // A copy is needed because the loop shares one i across iterations: capturing i
                // would make every action add 4.
                int n = i;
                // The actions run on another thread, so the list is locked whenever they change
                // it.
                d.Debounce(() => { lock (ran) ran.Add(n); }, 300);
                Thread.Sleep(20);
            }
            // The calls are about 20 ms apart inside a 300 ms window, so each call resets the wait
            // and nothing has run yet.
            Assert.Empty(ran);
            Thread.Sleep(700);
            // The last call, at about 40 ms, runs around 340 ms; 700 ms later only that one, 3,
            // has run.
            Assert.Equal(new List<int> { 3 }, ran);

            // A call after the window has passed runs again.
            d.Debounce(() => { lock (ran) ran.Add(4); }, 50);
            // 400 ms is well past the 50 ms window, so the new call has had time to run.
            Thread.Sleep(400);
            Assert.Equal(new List<int> { 3, 4 }, ran);
        }

        #endregion
    }
}
