/*
 * Provides the station's file input and output: text logs and records, binary records, copies,
 * backups and readers. Every text write goes through OutputTextToFile, which only enqueues an
 * entry. One background thread, started on the first enqueue, drains the shared queue whenever the
 * event is set and appends each entry to path + filename in UTF-16, so text writes return before
 * the file changes. Log calls first pass WriteLogLine, which filters by edit type and language and
 * picks the log folder. Binary records are written synchronously and decoded back by AnalysisBin.
 * Most helpers join folder and file name by plain concatenation, so the file name must carry the
 * leading backslash, as the log names do.
 */
using static SYS_Tools.DH_Tools;

using Newtonsoft.Json;

using SYS_BasicConfig;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SYS_Tools
{
    /// <summary>
    /// 文件处理
    /// </summary>
    public class File_Operations
    {

        /// <summary>
        /// 文件夹命名规则校验 c:\\123\\t
        /// </summary>
        /// <param name="val">要检查的地址</param>
        public static bool IsValidFolderPath(string val)
        {
            // Needs a drive letter with a backslash, then any number of name segments made of word
            // characters, CJK characters, whitespace or the listed punctuation, each optionally
            // closed by a backslash. So c:\123\t and c:\ match, while c:123, a relative path or a
            // name containing / fail. A null argument throws instead of returning false. Each
            // segment's name is taken whole, so a path that fails near its end is refused at once.
            Regex reg = new Regex(@"^([a-zA-Z]:\\)((?>[-\u4e00-\u9fa5\w\s.()~!@#$%^&()\[\]{}+=]+)\\?)*$");
            Match m = reg.Match(val);
            return m.Success;
        }

        /// <summary>
        /// 日志
        /// </summary>
        public static void Log(string message)
        {
            // Plain log calls go to the general log, which WriteLogLine writes to disk only in
            // formal production.
            WriteLogLine(message, LogType.GeneralLog);
        }

        /// <summary>
        /// 日志
        /// </summary>
        public static void Log(string message, LogType logType)
        {
            WriteLogLine(message, logType);
        }

        /// <summary>
        /// 日志
        /// </summary>
        public static void Log(string message, string logType)
        {
            // Only the exact lowercase text "error" selects the error log; "Error" or any other
            // value falls through to the general log.
            switch (logType)
            {
                case "error":
                    WriteLogLine(message, LogType.Errorlog);
                    break;
                default:
                    WriteLogLine(message, LogType.GeneralLog);
                    break;
            }
        }

        /// <summary>
        /// Every call hands the text to ConsoleControl.CCLog with a ToFile: prefix before any
        /// filtering, so that call happens even for entries that are then dropped.
        /// </summary>
        private static void WriteLogLine(string message, LogType logType)
        {
            ConsoleControl.CCLog("ToFile:" + message, false);
            // Outside formal production, general entries stop here. Error entries go on, but the
            // next check drops them too unless the language is Chinese. In formal production both
            // kinds are written.
            if (BasicConfig.SysEditType != EditTypeEnum.FormalProduction && logType == LogType.GeneralLog)
                return;
            if (BasicConfig.SysEditType != EditTypeEnum.FormalProduction && BasicConfig.SysLanguage != Language.Chinese)
                return;
            string Path = string.Empty;
            try
            {
                // Reading the configured path is guarded; a throw or an empty value sends logs to
                // c:\temp.
                Path = BasicConfig.SysLogPath;
            }
            catch (Exception)
            {
                Path = @"c:\temp";
            }
            if (string.IsNullOrEmpty(Path)) Path = @"c:\temp";
            switch (logType)
            {
                case LogType.GeneralLog:
                    break;

                case LogType.Errorlog:
                    // Error entries go to an error subfolder. Because the file name below starts
                    // with a backslash, an entry lands in <log path>\error\log_<start time>.log.
                    Path += "\\error";
                    break;
            }
            // An empty start time triggers configuration init so the file name carries a stamp;
            // entries share one file for as long as SysStartTime stays the same.
            if (BasicConfig.SysStartTime.Length == 0)
            {
                BasicConfig.BasicConfigInit();
            }
            string name = "\\log_" + BasicConfig.SysStartTime + ".log";

            // needTimestamp is true only for log lines, so each log line gets a bracketed time
            // prefix; records and config text are written bare.
            OutputTextToFile(message, Path, name, true);
        }

        /// <summary>
        /// 日志类型
        /// </summary>
        public enum LogType
        {
            /// <summary>
            /// 普通日志
            /// </summary>
            GeneralLog,
            /// <summary>
            /// 报错日志
            /// </summary>
            Errorlog
        }

        /// <summary>
        /// The binary branch writes synchronously into a Bin subfolder. The text branch is queued
        /// for the writer thread and appends the message without a timestamp.
        /// </summary>
        public static void RecordToFile(string msg, string path, string filename, bool ifBinary)
        {
            if (ifBinary)
            {
                BinaryFile.OutputBinaryToFile(msg, path, filename);
            }
            else
                OutputTextToFile(msg, path, filename);
        }

        public static void RecordToFile(string msg, string path, string filename)
        {
            OutputTextToFile(msg, path, filename);
        }

        /// <summary>
        /// 保存服务配置文件
        /// </summary>
        public static bool SaveConfigToFile(string msg, string path, string filename)
        {
            // Returns true once the text is queued, before the writer thread has touched the file.
            // The writer appends, so saving twice to the same name adds a second copy instead of
            // replacing the first.
            OutputTextToFile(msg, path, filename, false);
            return true;
        }

        /// <summary>
        /// 写入文本文件
        /// </summary>
        private static void OutputTextToFile(string msg, string path, string filename, ConsoleType consoleType = ConsoleType.Info)
        {
            // Plain text writes carry no timestamp.
            OutputTextToFile(msg, path, filename, false, consoleType);
        }
        /// <summary>
        /// 写入文本文件
        /// </summary>
        internal static void OutputTextToFile(string msg, string path, string filename, bool needTimestamp, ConsoleType consoleType = ConsoleType.Info)
        {
            try
            {
                FileWriter.FileWriterModel LogModel = new FileWriter.FileWriterModel()
                {
                    message = msg,
                    path = path,
                    filename = filename,
                    needTime = needTimestamp,
                    consoleType = consoleType,
                };
                FileWriter.EnqueueMessage(LogModel);
            }
            catch (Exception)
            {
                // If building or queuing the entry throws, the message is handed to the error-log
                // path instead.
                WriteLogLine(msg, LogType.Errorlog);
            }
        }

        /// <summary>
        /// 文件保存
        /// </summary>
        public class FileWriter
        {

            /// <summary>
            /// One pending write. path and filename are joined without a separator, so filename
            /// must start with a backslash.
            /// </summary>
            internal class FileWriterModel
            {
                internal string message = "";
                internal string path = "";
                internal string filename = "";
                internal bool needTime = false;
                internal ConsoleType consoleType = ConsoleType.Info;
            }

            /// <summary>
            /// Static queue shared by all callers and the single writer thread; _mre is set after
            /// each enqueue to wake the writer.
            /// </summary>
            private static readonly ConcurrentQueue<FileWriterModel> _que = new ConcurrentQueue<FileWriterModel>();
            private static readonly ManualResetEvent _mre = new ManualResetEvent(false);

            /// <summary>
            /// The entry is queued before the event is set, so the woken writer can see it. The
            /// lock ensures that only the first caller creates the thread.
            /// </summary>
            internal static void EnqueueMessage(FileWriterModel _LogModel)
            {
                _que.Enqueue(_LogModel);
                lock (LogStrartLocker)
                {
                    if (LogThread == null)
                    {
                        // This is a background thread, so it does not keep the process alive;
                        // entries still queued when the process ends are not written.
                        LogThread = new Thread(WriteLog)
                        {
                            IsBackground = true
                        };
                        LogThread.Start();
                    }
                }
                _mre.Set();
            }

            private static Thread LogThread;
            private static object LogStrartLocker = new object();

            /// <summary>
            /// Runs without end: it waits for the event, resets it, drains the queued entries in
            /// order and waits again. An entry queued during the drain sets the event anew. An
            /// entry that cannot be written is reported on the console and the next one goes on.
            /// </summary>
            private static void WriteLog()
            {
                while (true)
                {
                    _mre.WaitOne();
                    _mre.Reset();
                    while (_que.Count > 0 && _que.TryDequeue(out FileWriterModel LogModel))
                    {
                        try
                        {
                            // Each entry creates its folder if needed and opens, appends to and
                            // closes its file, so no file handle is kept between entries.
                            if (!Directory.Exists(LogModel.path))
                            {
                                Directory.CreateDirectory(LogModel.path);
                            }
                            // Example: path D:\log\error and filename \log_x.log give
                            // D:\log\error\log_x.log; a filename without the leading backslash
                            // would give D:\log\errorlog_x.log.
                            string fileWay = LogModel.path + LogModel.filename;
                            StringBuilder sb1 = new StringBuilder();
                            if (LogModel.needTime)
                            {
                                // The prefix has millisecond precision in the form [yyyyMMdd
                                // HH:mm:ss:fff], filled with the current local time.
                                sb1.Append("[" + System.DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff") + "]");
                            }
                            sb1.Append(LogModel.message);
                            // Encoding.Unicode writes UTF-16 little-endian and puts a byte order
                            // mark at the start of a new file; StreamReader in the readers below
                            // detects that mark by default.
                            using StreamWriter sw = new StreamWriter(fileWay, true, Encoding.Unicode);
                            sw.WriteLine(sb1.ToString());
                            sw.Flush();
                            sw.Close();
                        }
                        catch (Exception er)
                        {
                            ConsoleControl.CCLog(er.ToString(), false);
                        }
                    }
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// 获取程序执行目录
        /// </summary>
        public static string SoftwareStartupAddress
        {
            // This is the folder of the running application, not the current working directory.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// 备份文件
        /// </summary>
        public static bool BackUpFile(string path, string fileName)
        {
            // Copies into a backup subfolder under a name stamped to a ten-thousandth of a second.
            // Example: path D:\data and fileName \cfg.json copy D:\data\cfg.json to
            // D:\data\backup\cfg.json.<18-digit stamp>.back. A missing source still returns true,
            // and an existing target returns false.
            return File_Operations.CopyFile(path, fileName, path + "\\backup", fileName + "." + DateTime.Now.ToString("yyyyMMddHHmmssffff") + ".back");
        }

        /// <summary>
        /// 临时备份文件
        /// </summary>
        public static bool TempFile(string _savePath, string _saveFileName)
        {
            //复制及覆盖原备份
            if (File_Operations.DeleteFile(_savePath, _saveFileName + ".back")
                 && CopyFile(_savePath, _saveFileName, _saveFileName + ".back"))
            {
                //删除原文件
                File_Operations.DeleteFile(_savePath, _saveFileName);
                // Reached only after the old .back was removed and the copy reported success. The
                // original is then deleted, with the result ignored, leaving only the .back until
                // TempFileRecovery or ClearTempFile runs. CopyFile also reports success for a
                // missing source, so true here does not prove that a .back exists.
                return true;
            }
            return false;
        }
        /// <summary>
        /// 删除备份
        /// </summary>
        public static bool ClearTempFile(string _savePath, string _saveFileName)
        {
            // Also returns true when there is no .back to delete.
            return File_Operations.DeleteFile(_savePath, _saveFileName + ".back");
        }

        /// <summary>
        /// 临时文件恢复
        /// </summary>
        public static bool TempFileRecovery(string _savePath, string _saveFileName)
        {
            // The current file is deleted first because CopyTo does not overwrite. The .back is
            // kept, so recovery can be repeated. If the .back is missing, the file is gone and
            // true is still returned.
            if (File_Operations.DeleteFile(_savePath, _saveFileName) && CopyFile(_savePath, _saveFileName + ".back", _saveFileName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 检查文件是否存在
        /// </summary>
        public static bool IsFileExists(string path, string fileName)
        {
            // Path and name are joined as given, with no separator added.
            return File.Exists(path + fileName);
        }

        /// <summary>
        /// 读取文本内容
        /// </summary>
        public static string ReadTxTContent(string path, string fileName)
        {
            try
            {
                // A missing file gives an empty string and a read error gives null, so callers
                // must handle both.
                if (!File.Exists(path + fileName))
                {
                    return "";
                }

                string txt = string.Empty;
                // StreamReader takes the encoding from a byte order mark, so UTF-16 files from the
                // writer thread read back correctly; without a mark it reads UTF-8.
                using (StreamReader sr = new StreamReader(path + fileName))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Line breaks are dropped: lines a and b come back as ab.
                        txt += line;
                    }
                }

                return txt;
            }
            catch (Exception er)
            {
                Console.WriteLine(er.Message);
                return null;
            }
        }

        /// <summary>
        /// 复制文件
        /// </summary>
        public static bool CopyFile(string path, string fileName, string newFileName)
        {
            // Copies within the same folder under a new name.
            return CopyFile(path, fileName, path, newFileName);
        }
        /// <summary>
        /// 复制文件
        /// </summary>
        public static bool CopyFile(string path, string fileName, string newPath, string newFileName)
        {
            try
            {
                // The target folder is created even when the source turns out to be missing.
                if (!Directory.Exists(newPath))
                {
                    Directory.CreateDirectory(newPath);
                }

                // A missing source is not an error: nothing is copied and true is returned.
                if (File.Exists(path + fileName))
                {
                    //必须判断要复制的文件是否存在
                    FileInfo fi = new FileInfo(path + fileName);

                    if (fi.Exists)
                    {
                        // CopyTo without overwrite throws when the target exists, and the catch
                        // turns that into false.
                        fi.CopyTo(newPath + newFileName);
                    }
                }
                return true;
            }
            catch (Exception er)
            {
                ConsoleControl.CCLog(er.ToString(), false);
                return false;
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        public static bool DeleteFile(string path, string fileName)
        {
            try
            {
                // Deleting a file that is not there counts as success, which the && chains in
                // TempFile and TempFileRecovery depend on.
                if (File.Exists(path + fileName))
                {
                    FileInfo fi = new FileInfo(path + fileName);

                    fi.Delete();
                }

                return true;
            }
            catch (Exception er)
            {
                ConsoleControl.CCLog(er.ToString(), false);
                return false;
            }
        }

        /// <summary>
        /// 按行读取文件内容
        /// </summary>
        public static List<string> ReadFile(string path, string fileName)
        {
            if (!File.Exists(path + fileName))
            {
                // A missing file gives null, not an empty list; an empty file gives an empty list.
                return null;
            }
            else
                return ReadFile(path + fileName);
        }

        /// <summary>
        /// 按行读取文件内容
        /// </summary>
        public static List<string> ReadFile(string totalPath)
        {
            if (!File.Exists(totalPath))
            {
                return null;
            }

            List<string> sum = new List<string>();

            // Each line is kept without its line break; the encoding comes from a byte order mark,
            // otherwise UTF-8.
            using (StreamReader sr = new StreamReader(totalPath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    sum.Add(line);
                }
            }

            return sum;
        }


        public class BinaryFile
        {
            public static bool OutputBinaryToFile(string msg, string path, string filename)
            {
                try
                {
                    // Records go into a Bin subfolder and .txt in the name becomes .bin. The file
                    // name still needs its leading backslash: \rec.txt under D:\data gives
                    // D:\data\Bin\rec.bin.
                    path += "\\Bin";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    filename = filename.Replace(".txt", ".bin");
                    string totalPath = path + filename;
                    StringBuilder sb = new StringBuilder();
                    // Each record starts with the time as HHmmss and a colon; the date is not
                    // stored.
                    sb.Append(DateTime.Now.ToString("HHmmss") + ":");
                    sb.Append(msg);

                    byte[] bytearrary = ConvertIntoByte(sb.ToString());
                    ConsoleControl.CCLog(sb.ToString(), false);
                    string strerr = "";
                    // The new bytes are decoded again as a round-trip check. A decoding error is
                    // logged with both texts, but the record is still appended.
                    string strbin = AnalysisBinOne(bytearrary, ref strerr);

                    if (strerr.Length > 0)
                    {
                        Log("SaveBin:" + strerr + "bin:" + strbin + ",str:" + sb, "error");
                    }
                    // Written synchronously in append mode, not through the queue, so the record
                    // is in the file when true is returned.
                    Stream fs = new FileStream(totalPath, FileMode.Append, FileAccess.Write);
                    BinaryWriter w = new BinaryWriter(fs);
                    w.Write(bytearrary);
                    w.Close();
                    fs.Close();
                    return true;
                }
                catch (Exception er)
                {
                    // On failure the original message, without the time prefix, goes to the error
                    // log and false is returned.
                    WriteLogLine(msg, LogType.Errorlog);
                    return false;
                }
            }

            /// <summary>
            /// Encodes one record. Everything up to the last '#' stays text in the system code
            /// page. The part after it is a comma list of values, each converted by
            /// StrHandling.ConvertStringToByte_16 and followed by |||, and &amp;&amp;&amp; closes
            /// the record. Example: 123456:A#01,null gives the bytes of 123456:A#, then 01 and |||,
            /// then 00 and |||, then &amp;&amp;&amp;.
            /// </summary>
            private static byte[] ConvertIntoByte(string msg)
            {
                List<string> CollectionCode = new List<string>(msg.Split('#'));
                string ss = "";
                ss = CollectionCode[CollectionCode.Count - 1];
                // Cutting the data part off the end leaves the text ending in '#'. If the message
                // ends in '#', the data part is one empty value.
                // Without any '#', the whole text, time prefix included, is treated as data.
                msg = msg.Substring(0, msg.Length - ss.Length);
                List<byte> result = new List<byte>();
                result.AddRange(Encoding.Default.GetBytes(msg));
                foreach (string item in ss.Split(','))
                {
                    string value = item;
                    // The literal null stands for a missing value and is stored as 00.
                    if (value == "null")
                    {
                        value = "00";
                    }
                    result.AddRange(SYS_Tools.DH_Tools.StrHandling.ConvertStringToByte_16(value));
                    result.AddRange(Encoding.Default.GetBytes("|||"));
                }
                result.AddRange(Encoding.Default.GetBytes("&&&"));
                return result.ToArray();
            }

            /// <summary>
            /// Joins path and name as given, with no separator added.
            /// </summary>
            public static byte[] ReadBinaryFile(string path, string filename)
            {
                string totalPath = path + filename;
                return ReadBinaryFile(totalPath);
            }

            /// <summary>
            /// Reads byte by byte until EndOfStreamException. An empty file gives an empty array;
            /// an open failure is written to the error log and gives null.
            /// </summary>
            private static byte[] ReadBinaryFile(string path)
            {
                try
                {
                    using FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                    using BinaryReader br = new BinaryReader(fs);
                    List<byte> bytemsg = new List<byte>();
                    // PeekChar returns -1 at the end of the stream, so an empty file skips the
                    // read loop.
                    if (br.PeekChar() != -1)
                    {
                        try
                        {
                            while (true)
                            {
                                bytemsg.Add(br.ReadByte());
                            }
                        }
                        catch (EndOfStreamException er)
                        {
                            ConsoleControl.CCLog(er.Message, false);
                        }
                    }
                    return bytemsg.ToArray();
                }
                catch (Exception er)
                {
                    WriteLogLine(er.ToString().Trim(), LogType.Errorlog);
                }
                return null;
            }

            public static byte[] ReadBinaryFileGeneric(string path, string filename)
            {
                string totalPath = path + filename;
                return ReadBinaryFileGeneric(totalPath);
            }
            /// <summary>
            /// Reads the whole file in one call into an array of its full length. Unlike the
            /// private reader, open and read errors reach the caller.
            /// </summary>
            public static byte[] ReadBinaryFileGeneric(string fileName)
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, (int)stream.Length);
                        return bytes;
                    }
                    catch (Exception err)
                    {
                        throw err;
                    }
                }
            }

            public static bool WriteBinaryFileGeneric(string path, string filename, byte[] bytes, ref string errorMsg)
            {
                // Creates the folder first; path and filename are joined without a separator.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string totalPath = path + filename;
                return WriteBinaryFileGeneric(totalPath, bytes, ref errorMsg);
            }
            /// <summary>
            /// FileMode.Create replaces any existing file, unlike the append used for records. Only
            /// write errors are reported through errorMsg; failing to open the file throws to the
            /// caller.
            /// </summary>
            public static bool WriteBinaryFileGeneric(string fileName, byte[] bytes, ref string errorMsg)
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    try
                    {
                        BinaryWriter wF = new BinaryWriter(stream);
                        // BinaryWriter.Write(byte[]) writes the array as is, with no length
                        // prefix.
                        wF.Write(bytes);
                        wF.Close();
                        return true;
                    }
                    catch (Exception er)
                    {
                        errorMsg = er.Message;
                        return false;
                    }
                }
            }

            /// <summary>
            /// Splits a file's bytes at each &amp;&amp;&amp; terminator and decodes every record
            /// with AnalysisBinOne, returning the texts in file order.
            /// </summary>
            public static List<string> AnalysisBin(byte[] bytemsg)
            {

                try
                {
                    List<string> msgList = new List<string>();

                    List<List<byte>> binList = new List<List<byte>>();
                    binList.Add(new List<byte>());
                    for (int i = 0; i < bytemsg.Length; i++)
                    {
                        byte a = Encoding.Default.GetBytes("&")[0];
                        // On a match, the two extra increments plus the loop's own skip the whole
                        // marker. Bytes after the last &&& form an unfinished record that is not
                        // returned. An & within the last two bytes makes the look-ahead index run
                        // past the end, and the exception makes the whole result null.
                        if (bytemsg[i] == a && bytemsg[i + 1] == a && bytemsg[i + 2] == a)
                        {
                            string errormsg = "";
                            string msg = AnalysisBinOne(binList[binList.Count - 1].ToArray(), ref errormsg);
                            msgList.Add(msg);
                            if (errormsg.Length > 0)
                            {
                                // A record that fails to decode triggers a MsgShow.Warning call
                                // and an error-log line, both tagged with the byte offset of its
                                // terminator. Its partly decoded text is still added to the list.
                                MsgShow.Warning("Analysis" + i.ToString() + ":" + errormsg);
                                Log("Analysis" + i.ToString() + ":" + msg, "error");
                            }
                            i++;
                            i++;
                            binList.Add(new List<byte>());
                        }
                        else
                            binList[binList.Count - 1].Add(bytemsg[i]);
                    }
                    return msgList;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            /// <summary>
            /// Reverses ConvertIntoByte. The text before the data part is decoded as is. Each chunk
            /// of data bytes ended by ||| is turned back into text by
            /// StrHandling.ConvertByteToString_16, and the chunks are joined with commas,
            /// rebuilding the original message.
            /// </summary>
            private static string AnalysisBinOne(byte[] bytemsg, ref string errorMessage)
            {
                errorMessage = "";
                string str = "";
                string ss = "";

                try
                {
                    str = Encoding.Default.GetString(bytemsg);
                    List<string> CollectionCode = new List<string>(str.Split('#'));
                    // Decoding all bytes and taking the text after the last '#' yields the data
                    // part as text, only to measure and strip it; what remains is the text part.
                    ss = CollectionCode[CollectionCode.Count - 1];
                }
                catch (Exception)
                {
                    errorMessage = "StrTopError";
                    return "StrTopError";
                }

                try
                {
                    str = str.Replace(ss, "");
                    List<byte> dataByte = bytemsg.ToList<byte>();
                    dataByte.RemoveRange(0, Encoding.Default.GetByteCount(str));
                    StringBuilder dataSb = new StringBuilder();
                    List<List<byte>> binList = new List<List<byte>>();
                    binList.Add(new List<byte>());
                    for (int i = 0; i < dataByte.Count; i++)
                    {
                        byte a = Encoding.Default.GetBytes("|")[0];
                        // A chunk is emitted only when its ||| arrives, so trailing bytes without
                        // one, such as the &&& on a record passed in from OutputBinaryToFile, are
                        // ignored. Example: the bytes of 123456:A#, then X, |||, Y, ||| give
                        // 123456:A# plus converted X, a comma and converted Y.
                        if (dataByte[i] == a && dataByte[i + 1] == a && dataByte[i + 2] == a)
                        {
                            if (dataSb.Length > 0)
                            {
                                dataSb.Append(",");
                            }
                            dataSb.Append(SYS_Tools.DH_Tools.StrHandling.ConvertByteToString_16(binList[binList.Count - 1].ToArray()));
                            i++;
                            i++;
                            binList.Add(new List<byte>());
                        }
                        else
                            binList[binList.Count - 1].Add(dataByte[i]);
                    }

                    return str + dataSb.ToString();
                }
                catch (Exception)
                {
                    // Any failure while splitting returns the text part, then StrDataError|, then
                    // all record bytes converted by ConvertByteToString_16, so the raw content
                    // still appears in the output.
                    errorMessage = "StrDataError";
                    string dataStr = SYS_Tools.DH_Tools.StrHandling.ConvertByteToString_16(bytemsg);
                    return str + "StrDataError|" + dataStr;
                }
            }
        }
    }
}
