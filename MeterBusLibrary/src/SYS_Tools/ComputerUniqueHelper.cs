/*
 * A text id of this computer, the same on every call: the machine id of the system where one
 * exists (/etc/machine-id on Linux), otherwise the machine name.
 */
using System;
using System.IO;

namespace SYS_Tools
{
    /// <summary>
    /// 计算机唯一标识
    /// </summary>
    public static class ComputerUniqueHelper
    {
        /// <summary>
        /// 获取计算机唯一标识
        /// </summary>
        public static string GetComputerUUID()
        {
            try
            {
                if (File.Exists("/etc/machine-id"))
                {
                    string id = File.ReadAllText("/etc/machine-id").Trim();
                    if (id.Length > 0)
                        return id;
                }
            }
            catch (Exception)
            {
            }
            return Environment.MachineName;
        }
    }
}
