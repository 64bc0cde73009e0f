/*
 * Process-wide settings read by File_Operations: edit type, language, log folder and the start
 * time that names the log file. Plain static settings with defaults.
 */
using System;
using System.IO;

namespace SYS_BasicConfig
{
    /// <summary>
    /// 运行类型
    /// </summary>
    public enum EditTypeEnum
    {
        /// <summary>
        /// 正式生产
        /// </summary>
        FormalProduction,
        /// <summary>
        /// 调试
        /// </summary>
        Debug,
    }

    /// <summary>
    /// 语言
    /// </summary>
    public enum Language
    {
        Chinese,
        English,
    }

    /// <summary>
    /// 系统基本配置
    /// </summary>
    public static class BasicConfig
    {
        /// <summary>
        /// 运行类型
        /// </summary>
        public static EditTypeEnum SysEditType { get; set; } = EditTypeEnum.FormalProduction;

        /// <summary>
        /// 语言
        /// </summary>
        public static Language SysLanguage { get; set; } = Language.Chinese;

        /// <summary>
        /// 日志文件夹，默认为程序目录下的 log
        /// </summary>
        public static string SysLogPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");

        /// <summary>
        /// 启动时间，BasicConfigInit 之前为空，用于日志文件名
        /// </summary>
        public static string SysStartTime { get; set; } = "";

        /// <summary>
        /// 初始化：记下启动时间
        /// </summary>
        public static void BasicConfigInit()
        {
            SysStartTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
    }
}
