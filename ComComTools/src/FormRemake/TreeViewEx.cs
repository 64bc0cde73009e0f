/*
 * Swallows left double-click messages (515) with a zero result so the base TreeView never sees
 * them; all other messages pass through.
 */
using System;
using System.Windows.Forms;

namespace FormRemake
{
    public class TreeViewEx : TreeView
    {
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_LBUTTONDBLCLK)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        private const int WM_LBUTTONDBLCLK = 515;

        private const int WM_RBUTTONDOWN = 516;
    }
}
