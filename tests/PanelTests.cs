// Jobs J25, J26: the serial settings panels ComControlTransverse (on SerialClientNative) and the
// internal ComControl (on SerialClient), shown in a form under Xvfb on a thread the test owns, and
// driven against the meter stand-in (stubs/MeterStub). Paths that open a message box (no port
// picked, Refresh while connected, a dropped link) are left out: a modal box waits for a person.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Com_ComTools;
using Xunit;

namespace MeterBus.Tests
{
    public class PanelTests
    {
        private delegate bool SendModbus(string command, ref string withCrc, ref string rev, ref string errorMsg, int timeOut);
        private delegate bool SetBaud(List<string> bauds, string selected, out string errorMsg);

        /// <summary>The two panels have the same members but no common type.</summary>
        private sealed class Panel
        {
            public UserControl Control;
            public Action Init;
            public Func<string, bool> SetCom;
            public Func<bool> IsOpen;
            public SendModbus Send;
            public SetBaud SetCmbBaud;
            public SetBaud SetCmbBaudAndLock;

            public T Find<T>(string name) where T : Control => (T)Control.Controls.Find(name, true).Single();
            public void Click(string name) => Find<Button>(name).PerformClick();
            public string State => Find<Label>("lblSerialStat").Text;
        }

        private static Panel Create(string kind)
        {
            if (kind == "ComControlTransverse")
            {
                var c = new ComControlTransverse();
                return new Panel { Control = c, Init = c.ControlInit, SetCom = c.SetCom, IsOpen = () => c.IsOpen,
                    Send = c.SendMessageModbusWithHex, SetCmbBaud = c.SetCmbBaud, SetCmbBaudAndLock = c.SetCmbBaudAndLock };
            }
            var d = new ComControl();
            return new Panel { Control = d, Init = d.ControlInit, SetCom = d.SetCom, IsOpen = () => d.IsOpen,
                Send = d.SendMessageModbusWithHex, SetCmbBaud = d.SetCmbBaud, SetCmbBaudAndLock = d.SetCmbBaudAndLock };
        }

        /// <summary>Runs body with the panel shown in a form, on a new STA thread.</summary>
        private static void WithPanel(string kind, Action<Panel> body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Panel panel = Create(kind);
                    using (var form = new Form())
                    {
                        form.Controls.Add(panel.Control);
                        form.Show();
                        Application.DoEvents();
                        try
                        {
                            body(panel);
                        }
                        finally
                        {
                            // A port left open would hold the shared line.
                            if (!panel.Control.IsDisposed && panel.State == "Connected") panel.Click("btnOpenSerial");
                            form.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(30000), "the panel test hung");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs act while a timer closes each message box; gives back their titles.</summary>
        private static List<string> ClosingBoxes(Action act)
        {
            var boxes = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        boxes.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                act();
            }
            return boxes;
        }

        // J25, J26: list, pick, connect, send Modbus, disconnect, refresh.
        [Theory]
        [InlineData("ComControlTransverse")]
        [InlineData("ComControl")]
        public void Panel_ConnectsSendsModbusAndDisconnects(string kind)
        {
            WithPanel(kind, panel =>
            {
                panel.Init();
                ComboBox ports = panel.Find<ComboBox>("cmbPort");
                Assert.Contains(MeterStand.Link, ports.Items.Cast<string>());
                Assert.Equal("9600", panel.Find<ComboBox>("cmbBaud").Text);

                Assert.True(panel.SetCom(MeterStand.Link));
                panel.Click("btnOpenSerial");
                Assert.Equal("Connected", panel.State);
                Assert.True(panel.IsOpen());
                Assert.False(ports.Enabled);

                string withCrc = "", rev = "", err = "";
                Assert.True(panel.Send(MeterStand.ReadHex, ref withCrc, ref rev, ref err, 800), err);
                Assert.Equal(SYS_Tools.DH_Tools.StrHandling.ConvertByteToString_16(MeterStand.ReadRtu, 0), withCrc);
                Assert.Equal(MeterStand.ReplyHex, rev);

                panel.Click("btnOpenSerial");
                Assert.Equal("Disconnected", panel.State);
                Assert.False(panel.IsOpen());
                Assert.True(ports.Enabled);

                // Refresh relists the ports while disconnected.
                ports.Items.Clear();
                panel.Click("btnRefresh");
                Assert.Contains(MeterStand.Link, ports.Items.Cast<string>());
            });
        }

        // J25, J26: after SetCmbBaudAndLock, a connect and a disconnect give back the port box and
        // Refresh, while the four format boxes stay fixed.
        [Theory]
        [InlineData("ComControlTransverse")]
        [InlineData("ComControl")]
        public void Panel_LockedConnectAndDisconnect_GiveBackThePortBoxAndRefresh(string kind)
        {
            WithPanel(kind, panel =>
            {
                panel.Init();
                Assert.True(panel.SetCmbBaudAndLock(new List<string> { "9600" }, "9600", out string err), err);
                Assert.True(panel.SetCom(MeterStand.Link));
                panel.Click("btnOpenSerial");
                Assert.Equal("Connected", panel.State);
                panel.Click("btnOpenSerial");

                Assert.True(panel.Find<ComboBox>("cmbPort").Enabled);
                Assert.True(panel.Find<Button>("btnRefresh").Enabled);
                foreach (string box in new[] { "cmbBaud", "cmbCheck", "cmbData", "cmbStop" })
                    Assert.False(panel.Find<ComboBox>(box).Enabled, box);
            });
        }

        // J25, J26: a fresh panel is closed, and a send before the first Connect gives null with
        // the "Not connected" warning, whose box a timer closes.
        [Theory]
        [InlineData("ComControlTransverse")]
        [InlineData("ComControl")]
        public void Panel_BeforeConnect_IsClosedAndASendWarnsNotConnected(string kind)
        {
            WithPanel(kind, panel =>
            {
                Assert.False(panel.IsOpen());
                string withCrc = "", rev = "", err = "";
                var boxes = ClosingBoxes(() => Assert.False(panel.Send(MeterStand.ReadHex, ref withCrc, ref rev, ref err, 300)));
                Assert.Equal("revError", err);
                Assert.Equal(new[] { "Warning" }, boxes);
            });
        }

        // J25, J26: a port that does not open leaves the panel disconnected, with one error box.
        [Theory]
        [InlineData("ComControlTransverse")]
        [InlineData("ComControl")]
        public void Panel_ConnectToAPortThatDoesNotOpen_StaysDisconnected(string kind)
        {
            WithPanel(kind, panel =>
            {
                panel.Init();
                ComboBox ports = panel.Find<ComboBox>("cmbPort");
                ports.SelectedIndex = ports.Items.Add("/dev/ttyUSB_nothere");
                var boxes = ClosingBoxes(() => panel.Click("btnOpenSerial"));
                Assert.Equal("Disconnected", panel.State);
                Assert.Equal(new[] { "Error" }, boxes);
            });
        }

        // J25, J26: disposing a connected panel closes its port.
        [Theory]
        [InlineData("ComControlTransverse")]
        [InlineData("ComControl")]
        public void Panel_DisposedWhileConnected_ClosesThePort(string kind)
        {
            WithPanel(kind, panel =>
            {
                panel.Init();
                Assert.True(panel.SetCom(MeterStand.Link));
                panel.Click("btnOpenSerial");
                Assert.True(panel.IsOpen());
                panel.Control.Dispose();
                Assert.False(panel.IsOpen());
            });
        }

        // J25, J26: only preset rates are kept (others set NotInPresetRange), the wanted one is
        // picked, and the Lock form also disables the line settings but not the port box.
        [Theory]
        [InlineData("ComControlTransverse", false)]
        [InlineData("ComControlTransverse", true)]
        [InlineData("ComControl", false)]
        [InlineData("ComControl", true)]
        public void Panel_SetCmbBaud_KeepsOnlyPresetRates(string kind, bool andLock)
        {
            WithPanel(kind, panel =>
            {
                panel.Init();
                SetBaud set = andLock ? panel.SetCmbBaudAndLock : panel.SetCmbBaud;
                ComboBox baud = panel.Find<ComboBox>("cmbBaud");

                Assert.True(set(new List<string> { "9600", "12345", "19200" }, "19200", out string err));
                Assert.Equal("NotInPresetRange", err);
                Assert.Equal(new[] { "9600", "19200" }, baud.Items.Cast<string>());
                Assert.Equal("19200", baud.Text);
                Assert.Equal(!andLock, baud.Enabled);
                Assert.Equal(!andLock, panel.Find<ComboBox>("cmbStop").Enabled);
                Assert.True(panel.Find<ComboBox>("cmbPort").Enabled);

                // A wanted rate that is not kept picks the first one.
                Assert.True(set(new List<string> { "4800", "9600" }, "12345", out err));
                Assert.Equal("", err);
                Assert.Equal("4800", baud.Text);

                // Nothing kept: selecting fails and the call gives false.
                Assert.False(set(new List<string> { "12345" }, "12345", out err));
                Assert.Empty(baud.Items);
            });
        }
    }
}
