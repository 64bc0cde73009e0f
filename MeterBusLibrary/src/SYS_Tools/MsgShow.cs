/*
 * Message boxes for the panels: a modal Windows Forms box with the warning or error icon.
 */
using System.Windows.Forms;

namespace SYS_Tools
{
    /// <summary>
    /// 消息提示框
    /// </summary>
    public static class MsgShow
    {
        /// <summary>
        /// 警告
        /// </summary>
        public static void Warning(string msg)
        {
            MessageBox.Show(msg, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// 错误
        /// </summary>
        public static void Error(string msg)
        {
            MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
