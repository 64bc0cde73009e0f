// Jobs J27 (LORDELIX.UserControl.PanelEx: a border on chosen sides) and J28 (FormRemake.TreeViewEx:
// a tree view that ignores left double clicks), run under Xvfb on a thread the test owns.
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FormRemake;
using LORDELIX.UserControl;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>
    /// Each test runs its control on a thread of its own through OnUiThread.
    /// </summary>
    public class ControlTests
    {
        /// <summary>
        /// Runs body on a new STA thread and waits for it. An exception from body, including a
        /// failed assertion, is rethrown on the test thread through ExceptionDispatchInfo, which
        /// keeps its original stack trace.
        /// </summary>
        private static void OnUiThread(Action body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) { error = e; }
            });
            // Set before Start, since a thread's apartment can only be chosen before it runs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 60-second bound turns a UI thread that never ends into a failed test instead of
            // a stalled run.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "UI thread hung");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        // ---------------------------------------------------------------- J27

        [Theory]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.Top, 20, 0, "border")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.Top, 0, 10, "back")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Bottom, 0, 10, "border")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Bottom, 20, 19, "border")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Bottom, 20, 0, "back")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.All, 39, 10, "border")]
        [InlineData(BorderStyle.None, true, ToolStripStatusLabelBorderSides.None, 20, 0, "back")]
        [InlineData(BorderStyle.FixedSingle, true, ToolStripStatusLabelBorderSides.Top, 20, 0, "other")]
        [InlineData(BorderStyle.Fixed3D, true, ToolStripStatusLabelBorderSides.Top, 20, 0, "other")]
        [InlineData(BorderStyle.None, false, ToolStripStatusLabelBorderSides.Top, 20, 0, "other")]
        public void J27_PanelDrawsItsBorderOnTheChosenSidesOnly(BorderStyle style, bool single, ToolStripStatusLabelBorderSides sides, int x, int y, string expected)
        {
            // The panel is 40 by 20, so (20,0) is the top edge, (0,10) the left, (20,19) the
            // bottom and (39,10) the right. Left|Bottom must be red at the left and bottom and
            // white at the top; None must be red nowhere. For the fixed border styles, or with
            // single mode off, only "not red" is checked, because the colour drawn there is not
            // set by this test.
            OnUiThread(() =>
            {
                using (var panel = new PanelEx { Size = new Size(40, 20), BackColor = Color.White, BorderStyle = style })
                using (var bmp = new Bitmap(40, 20))
                {
                    panel.BorderColor = Color.Red;
                    panel.BorderIsSingleMode = single;
                    panel.BorderSide = sides;
                    panel.DrawToBitmap(bmp, new Rectangle(0, 0, 40, 20));
                    int pixel = bmp.GetPixel(x, y).ToArgb();
                    // Pixels are compared by exact ARGB, so a shaded or blended pixel counts as
                    // "other".
                    string seen = pixel == Color.Red.ToArgb() ? "border" : pixel == Color.White.ToArgb() ? "back" : "other";
                    if (expected == "other")
                        Assert.NotEqual("border", seen);
                    else
                        Assert.Equal(expected, seen);
                    // In every row the centre stays the back colour, so the border must be only an
                    // edge line and not a fill.
                    Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(20, 10).ToArgb());
                }
            });
        }

        /// <summary>
        /// Paints a blue 5-by-5 square at (10,5) after the base painting, using the same Graphics.
        /// </summary>
        private sealed class Marked : PanelEx
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.FillRectangle(Brushes.Blue, 10, 5, 5, 5);
            }
        }

        // A subclass still draws with the paint Graphics after the border is painted.
        [Fact]
        public void J27_PanelLeavesThePaintGraphicsUsable()
        {
            OnUiThread(() =>
            {
                using (var panel = new Marked { Size = new Size(40, 20), BorderSide = ToolStripStatusLabelBorderSides.Top })
                using (var bmp = new Bitmap(40, 20))
                {
                    panel.DrawToBitmap(bmp, new Rectangle(0, 0, 40, 20));
                    // (12,7) lies inside the blue square. If the base painting left the Graphics
                    // unable to draw there, this pixel would not be blue.
                    Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(12, 7).ToArgb());
                }
            });
        }

        // ---------------------------------------------------------------- J28

        private sealed class Probe : TreeViewEx
        {
            /// <summary>
            /// Exposes the protected WndProc so that the test can pass a message straight to the
            /// tree's own handling.
            /// </summary>
            public void Send(ref Message m) => WndProc(ref m);
        }

        [Theory]
        [InlineData(0x203, false)] // WM_LBUTTONDBLCLK (515)
        [InlineData(0x201, true)]  // WM_LBUTTONDOWN
        [InlineData(0x204, true)]  // WM_RBUTTONDOWN
        public void J28_TreeSwallowsLeftDoubleClickAndPassesOthers(int msg, bool passed)
        {
            OnUiThread(() =>
            {
                using (var tree = new Probe { Size = new Size(100, 100) })
                {
                    tree.Nodes.Add("a");
                    // Creates the handle that Message.Create needs.
                    tree.CreateControl();
                    int seen = 0;
                    tree.MouseDown += (s, e) => seen++;
                    // The lParam holds y in its high word and x in its low word, so (5 << 16) | 5
                    // is the point (5,5) inside the tree.
                    var m = Message.Create(tree.Handle, msg, IntPtr.Zero, (IntPtr)((5 << 16) | 5));
                    // Preset to 1, so a zero afterwards shows that the swallowing code wrote the
                    // result itself.
                    m.Result = (IntPtr)1;
                    tree.Send(ref m);
                    // Down messages passed on to the base TreeView raise MouseDown. A swallowed
                    // double click must raise none.
                    Assert.Equal(passed, seen > 0);
                    if (!passed)
                        Assert.Equal(IntPtr.Zero, m.Result);
                }
            });
        }
    }
}
