/*
 * Example host: a window that holds the serial panel inside a bordered panel, a Read button and a
 * tree. Read sends the first default template's command to meter 01 and lists each reading.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Com_ComTools;
using FormRemake;
using LORDELIX.UserControl;
using static Protocol_Tool.Modbus;

namespace ReadMeter
{
    /// <summary>
    /// A window whose Load handler prepares the serial panel and loads the analysis definitions
    /// from text before any read is made. Read then sends the fixed command through the panel,
    /// parses the reply together with that same command, and lists each parsed pair in the tree.
    /// Any failure in either step shows an error box and stops.
    /// </summary>
    public class MainForm : Form
    {
        private const string ReadCommand = "01 04 00 00 00 50";
        private readonly ComControlTransverse comControl = new ComControlTransverse { Dock = DockStyle.Fill };
        private readonly TreeViewEx tree = new TreeViewEx { Dock = DockStyle.Fill };

        public MainForm()
        {
            Text = "Read meter";
            Size = new Size(900, 500);
            // The extra 8 covers the 4-pixel padding above and below, so the panel fits the
            // control's own height.
            var panel = new PanelEx { Dock = DockStyle.Top, Height = comControl.Height + 8, Padding = new Padding(4), BorderSide = ToolStripStatusLabelBorderSides.All, BorderColor = Color.SteelBlue };
            panel.Controls.Add(comControl);
            var read = new Button { Text = "Read", Dock = DockStyle.Top };
            read.Click += (s, e) => Read();
            // Docking lays out the last-added control first, so the panel takes the top, the
            // button sits beneath it and the tree fills the rest.
            Controls.Add(tree);
            Controls.Add(read);
            Controls.Add(panel);
            Load += (s, e) =>
            {
                comControl.ControlInit();
                RTU.Analysis.ReadRTUAnalysisFromTxT();
            };
        }

        private void Read()
        {
            tree.Nodes.Clear();
            string sent = "", rev = "", errorMsg = "";
            if (!comControl.SendMessageModbusWithHex(ReadCommand, ref sent, ref rev, ref errorMsg))
            {
                MessageBox.Show(errorMsg, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The same errorMsg is reused here, and a null result is shown as a failure using
            // whatever message it holds.
            var readings = RTU.Analysis.AnalysisData(ReadCommand, rev, ref errorMsg);
            if (readings == null)
            {
                MessageBox.Show(errorMsg, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            foreach (var reading in readings)
                tree.Nodes.Add(reading.Key + " = " + reading.Value);
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
