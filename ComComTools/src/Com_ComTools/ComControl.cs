/*
 * Provides a serial-port settings panel that builds a SerialClient from the selected port, baud
 * rate, parity, data bits and stop bits, toggles the link from one button and keeps each control's
 * enabled state in step with it. After a connect, a background thread polls IsOpen every 10 ms
 * and, if the link drops without a user disconnect, warns and resets the panel on the UI thread.
 * Callers send raw bytes, or hex Modbus RTU commands with CRC appended, and receive incoming bytes
 * as hex text through DataReceived. ControlInit fills the port list and default selections and
 * must run before the panel is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using MeterConnection;
using static Protocol_Tool.Modbus;
using SerialPortPackage;
using SYS_Tools;
using static SYS_Tools.DH_Tools;

namespace Com_ComTools
{
	internal class ComControl : UserControl
	{
		public bool IsOpen
		{
			get
			{
				return this.comPort != null && this.comPort.isConnected;
			}
		}

		public string Control_Com
		{
			get
			{
				return this.cmbPort.Text;
			}
		}

		public ComControl()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Raised with each received chunk as hex text; the internal handler is attached only if
		/// this event already has a subscriber when ControlInit or a connect runs.
		/// </summary>
		public event Action<string> DataReceived;

		/// <summary>
		/// Raised after a successful Connect, carrying the selected port name.
		/// </summary>
		public event Action<string> OpenCom;

		public void ControlInit()
		{
			if (this.DataReceived != null && this.comPort != null)
			{
				this.comPort.DataReceived += this.uartPort_DataReceived;
			}
			this.PortNameInit();
			// Index 5 in the designer baud list is 9600; index 0 selects 8 data bits, no parity
			// and 1 stop bit.
			this.cmbBaud.SelectedIndex = 5;
			this.cmbData.SelectedIndex = 0;
			this.cmbCheck.SelectedIndex = 0;
			this.cmbStop.SelectedIndex = 0;
		}

		private void PortNameInit()
		{
			SerialPortHelper.SetPortNameValues(this.cmbPort.Items);
		}

		private void OpenCloseCom()
		{
			if (this.cmbPort.Text.Equals(""))
			{
				MsgShow.Warning("Please select a port!");
				return;
			}
			try
			{
				// A client is created on first use so the isConnected test below has an object;
				// OpenComPort replaces it with a fresh one anyway.
				if (this.comPort == null)
				{
					this.comPort = new SerialClient(this.cmbPort.Text, this.cmbBaud.Text, this.cmbCheck.Text, this.cmbData.Text, this.cmbStop.Text);
				}
				if (this.comPort.isConnected)
				{
					this.ChangeOpenBtn(ComControl.OpenBtnState.OPEN);
					// The watcher is stopped before closing so the drop it would see is not
					// reported as a lost connection; if closing fails, a new watcher is started to
					// track the still-open link.
					this.watchKeepRunning = false;
					if (this.CloseComPort())
					{
						this.ChangeOpenBtn(ComControl.OpenBtnState.CLOSE);
					}
					else
					{
						this.watchKeepRunning = true;
						this.watchThread = new Thread(new ThreadStart(this.WatchPortState));
						this.watchThread.IsBackground = true;
						this.watchThread.Start();
					}
				}
				else
				{
					// The panel is shown as closed first and switched to open only if OpenComPort
					// succeeds.
					this.ChangeOpenBtn(ComControl.OpenBtnState.CLOSE);
					if (this.OpenComPort())
					{
						this.ChangeOpenBtn(ComControl.OpenBtnState.OPEN);
					}
					else
					{
						return;
					}
					if (this.watchThread != null)
					{
						// Clearing the flag and waiting 20 ms gives an earlier watcher time to
						// leave its loop before a new one starts.
						this.watchKeepRunning = false;
						Thread.Sleep(20);
					}
					this.watchKeepRunning = true;
					this.watchThread = new Thread(new ThreadStart(this.WatchPortState));
					this.watchThread.IsBackground = true;
					this.watchThread.Start();
				}
			}
			catch (Exception ex)
			{
				ConsoleControl.CCLog(ex.ToString().Trim(), false, ConsoleType.None);
				MsgShow.Error("Connection failed");
			}
		}

		/// <summary>
		/// Runs on a worker thread, started with the run flag set: it polls IsOpen every 10 ms until
		/// the flag is cleared, which exits silently, or the port reports closed. The flag is checked
		/// again after the loop so a user disconnect that clears it in the meantime is not
		/// reported; UI changes go through Invoke because the controls belong to the UI thread.
		/// </summary>
		private void WatchPortState()
		{
			for (;;)
			{
				if (!this.watchKeepRunning)
				{
					return;
				}
				if (!this.IsOpen)
				{
					break;
				}
				Thread.Sleep(10);
			}
			if (!this.watchKeepRunning)
			{
				return;
			}
			MsgShow.Warning("Communication disconnected");
			base.Invoke(new Action(delegate()
			{
				this.ChangeOpenBtn(ComControl.OpenBtnState.CLOSE);
				this.PortNameInit();
			}));
		}

		/// <summary>
		/// Returns false only when DisConnect throws; the exception is logged to file and an error
		/// box is shown.
		/// </summary>
		private bool CloseComPort()
		{
			bool result;
			try
			{
				string text = "";
				this.comPort.DisConnect(ref text);
				result = true;
			}
			catch (Exception ex)
			{
				File_Operations.Log(ex.ToString(), "error");
				MsgShow.Error("Disconnect Failed");
				result = false;
			}
			return result;
		}

		private bool SetBase(ref SerialPortHelper comPort, string name, string baud, string par, string dBits, string sBits)
		{
			bool result;
			try
			{
				comPort.PortName = name;
				comPort.BaudRate = (BaudRates)Enum.Parse(typeof(BaudRates), baud);
				comPort.Parity = (Parity)Enum.Parse(typeof(Parity), par);
				comPort.DataBits = (DataBits)Enum.Parse(typeof(DataBits), dBits);
				comPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), sBits);
				result = true;
			}
			catch (Exception)
			{
				ConsoleControl.CCLog("ConnectStartError", false, ConsoleType.None);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Requires every combo to have a selection, disconnects any previous client, then builds a
		/// new SerialClient from the current selections so changed settings take effect. The
		/// receive handler is attached before Connect, which is given a timeout of 1000.
		/// </summary>
		private bool OpenComPort()
		{
			string errorMsg = this.chkComPortParam();
			bool result;
			if (!"".Equals(errorMsg.Trim()))
			{
				MsgShow.Warning(errorMsg);
				result = false;
			}
			else
			{
				try
				{
					string err = "";
					if (this.comPort != null)
					{
						this.comPort.DisConnect(ref err);
					}
					this.comPort = new SerialClient(this.cmbPort.Text, this.cmbBaud.Text, this.cmbCheck.Text, this.cmbData.Text, this.cmbStop.Text);
					if (this.DataReceived != null)
					{
						this.comPort.DataReceived += this.uartPort_DataReceived;
					}
					if (!this.comPort.Connect(ref err, 1000))
					{
						throw new Exception(err);
					}
					if (this.OpenCom != null)
					{
						this.OpenCom(this.cmbPort.SelectedItem.ToString());
					}
					result = true;
				}
				catch (Exception ex)
				{
					ConsoleControl.CCLog(ex.Message, false, ConsoleType.None);
					MsgShow.Error("Connect failed 01");
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns "Parameter error" if any of the five combos has no selection, otherwise an empty
		/// string, which OpenComPort treats as valid.
		/// </summary>
		private string chkComPortParam()
		{
			string result = "Parameter error";
			string result2;
			if (this.cmbPort.SelectedIndex == -1)
			{
				result2 = result;
			}
			else if (this.cmbBaud.SelectedIndex == -1)
			{
				result2 = result;
			}
			else if (this.cmbData.SelectedIndex == -1)
			{
				result2 = result;
			}
			else if (this.cmbCheck.SelectedIndex == -1)
			{
				result2 = result;
			}
			else if (this.cmbStop.SelectedIndex == -1)
			{
				result2 = result;
			}
			else
			{
				result2 = "";
			}
			return result2;
		}

		/// <summary>
		/// OPEN disables all settings and the refresh button while the link is up; CLOSE re-enables
		/// the port combo and the refresh button, and the four format combos only when Locked is
		/// false, so after SetCmbBaudAndLock the serial format stays fixed.
		/// </summary>
		private void ChangeOpenBtn(ComControl.OpenBtnState state)
		{
			if (state == ComControl.OpenBtnState.OPEN)
			{
				this.cmbPort.Enabled = false;
				this.cmbStop.Enabled = false;
				this.cmbBaud.Enabled = false;
				this.cmbCheck.Enabled = false;
				this.cmbData.Enabled = false;
				this.btnRefresh.Enabled = false;
				this.lblSerialStat.Text = "Connected";
				this.lblSerialStat.ForeColor = Color.Green;
				this.btnOpenSerial.Text = "Disconnect";
				this.btnOpenSerial.BackColor = Color.ForestGreen;
				return;
			}
			if (state == ComControl.OpenBtnState.CLOSE)
			{
				this.cmbPort.Enabled = true;
				this.btnRefresh.Enabled = true;
				if (!this.Locked)
				{
					this.cmbStop.Enabled = true;
					this.cmbBaud.Enabled = true;
					this.cmbCheck.Enabled = true;
					this.cmbData.Enabled = true;
				}
				this.lblSerialStat.Text = "Disconnected";
				this.lblSerialStat.ForeColor = Color.FromArgb(0, 0, 0);
				this.btnOpenSerial.Text = "Connect";
				this.btnOpenSerial.BackColor = Color.FromArgb(221, 221, 221);
			}
		}

		/// <summary>
		/// Returns null when the link is down or not yet created, the buffer is null or empty, or
		/// any exception occurs; otherwise returns what SendData gives back within the timeout.
		/// </summary>
		public byte[] SendDataByByteCommand(byte[] sendBuf, int timeout = 1000)
		{
			byte[] result;
			try
			{
				if (this.comPort == null || !this.comPort.isConnected)
				{
					MsgShow.Warning("Not connected");
					result = null;
				}
				else if (sendBuf == null || sendBuf.Length == 0)
				{
					result = null;
				}
				else
				{
					string text = "";
					result = this.comPort.SendData(sendBuf, ref text, timeout);
				}
			}
			catch (Exception ex)
			{
				ConsoleControl.CCLog(ex.ToString(), false, ConsoleType.None);
				MsgShow.Error("ConnectError");
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Selects the port only if it is already listed; an unknown name selects nothing and gives
		/// false.
		/// </summary>
		public bool SetCom(string comstr)
		{
			if (this.cmbPort.Items.Contains(comstr))
			{
				this.cmbPort.SelectedItem = comstr;
			}
			return this.cmbPort.Items.Contains(comstr);
		}

		/// <summary>
		/// Rebuilds the baud list from the entries also found in ComBasic.BasicBaudList, then
		/// disables the line settings. An entry outside that list is skipped and errorMsg becomes
		/// "NotInPresetRange", yet the result stays true: for example ["9600", "12345"] with "9600"
		/// selected keeps one item, selects it and reports the error text.
		/// </summary>
		public bool SetCmbBaudAndLock(List<string> BaudList, string selected, out string errorMsg)
		{
			bool result;
			try
			{
				errorMsg = "";
				this.cmbBaud.Items.Clear();
				bool resultSelected = false;
				foreach (string text in BaudList)
				{
					if (!ComBasic.BasicBaudList.Contains(text))
					{
						errorMsg = "NotInPresetRange";
					}
					else
					{
						if (selected == text)
						{
							resultSelected = true;
						}
						this.cmbBaud.Items.Add(text);
					}
				}
				// If selected was not kept, the first item is chosen; an empty resulting list
				// makes setting SelectedIndex to 0 throw, which the catch returns as false.
				if (!resultSelected)
				{
					this.cmbBaud.SelectedIndex = 0;
				}
				else
				{
					this.cmbBaud.SelectedItem = selected;
				}
				// Locked stops ChangeOpenBtn from re-enabling these combos; the port combo stays
				// usable, except while connected.
				this.Locked = true;
				this.cmbBaud.Enabled = false;
				this.cmbCheck.Enabled = false;
				this.cmbData.Enabled = false;
				this.cmbStop.Enabled = false;
				result = true;
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Same filtering and selection as SetCmbBaudAndLock, but Locked and the enabled states are
		/// left unchanged.
		/// </summary>
		public bool SetCmbBaud(List<string> BaudList, string selected, out string errorMsg)
		{
			bool result;
			try
			{
				errorMsg = "";
				this.cmbBaud.Items.Clear();
				bool resultSelected = false;
				foreach (string text in BaudList)
				{
					if (!ComBasic.BasicBaudList.Contains(text))
					{
						errorMsg = "NotInPresetRange";
					}
					else
					{
						if (selected == text)
						{
							resultSelected = true;
						}
						this.cmbBaud.Items.Add(text);
					}
				}
				if (!resultSelected)
				{
					this.cmbBaud.SelectedIndex = 0;
				}
				else
				{
					this.cmbBaud.SelectedItem = selected;
				}
				result = true;
			}
			catch (Exception ex)
			{
				errorMsg = ex.Message;
				result = false;
			}
			return result;
		}

		private void btnOpenSerial_Click(object sender, EventArgs e)
		{
			this.OpenCloseCom();
		}

		private void btnRefresh_Click(object sender, EventArgs e)
		{
			ConsoleControl.CCLog("Refresh", false, ConsoleType.None);
			// The port list is rebuilt only while no link is up.
			if (this.comPort != null && this.comPort.isConnected)
			{
				MsgShow.Warning("Error，Connection not broken");
				return;
			}
			this.PortNameInit();
		}

		/// <summary>
		/// Formats the hex command text twice with FormatCommand_16, appends the Modbus CRC,
		/// returns the framed bytes as hex in CommandWithCRCStr, sends them and checks the reply
		/// with RevCheck. Failures set errorMsg to "CommandError", "revError", "CheckError" or
		/// "SendError"; revStr holds the reply as hex whenever one arrives.
		/// </summary>
		public bool SendMessageModbusWithHex(string Command, ref string CommandWithCRCStr, ref string revStr, ref string errorMsg, int timeOut = 800)
		{
			bool result;
			try
			{
				string formatted = StrHandling.FormatCommand_16(Command);
				string reformatted = StrHandling.FormatCommand_16(formatted);
				byte[] sendBuf = RTU.AddCRC(reformatted);
				CommandWithCRCStr = StrHandling.ConvertByteToString_16(sendBuf, 0);
				if (sendBuf == null)
				{
					errorMsg = "CommandError";
					revStr = string.Empty;
					result = false;
				}
				else
				{
					byte[] revBuf = this.SendDataByByteCommand(sendBuf, timeOut);
					if (revBuf == null)
					{
						errorMsg = "revError";
						revStr = string.Empty;
						result = false;
					}
					else
					{
						revStr = StrHandling.ConvertByteToString_16(revBuf, 0);
						List<string> list = new List<string>(revStr.Split(new char[]
						{
							' '
						}));
						// This call differs from the one in SendMessageModbusWithHexWithoutCRCChek
						// only in its third argument being true.
						bool chk = RTU.RevCheck(sendBuf, revBuf, out errorMsg, true, true);
						if (revStr.Length == 0 || !chk)
						{
							errorMsg = "CheckError";
							result = false;
						}
						else
						{
							// A reply with fewer than five fields makes RemoveRange throw, which
							// the catch turns into "SendError".
							list.RemoveRange(0, 3);
							list.RemoveRange(list.Count - 2, 2);
							result = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				errorMsg = "SendError";
				File_Operations.Log(ex.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Same flow as SendMessageModbusWithHex, but with a fixed timeout of 800, no empty-reply
		/// test and false as the third RevCheck argument.
		/// </summary>
		public bool SendMessageModbusWithHexWithoutCRCChek(string Command, ref string CommandWithCRCStr, ref string revStr, ref string errorMsg)
		{
			bool result;
			try
			{
				string formatted = StrHandling.FormatCommand_16(Command);
				string reformatted = StrHandling.FormatCommand_16(formatted);
				byte[] sendBuf = RTU.AddCRC(reformatted);
				CommandWithCRCStr = StrHandling.ConvertByteToString_16(sendBuf, 0);
				if (sendBuf == null)
				{
					errorMsg = "CommandError";
					revStr = string.Empty;
					result = false;
				}
				else
				{
					byte[] revBuf = this.SendDataByByteCommand(sendBuf, 800);
					if (revBuf == null)
					{
						errorMsg = "revError";
						revStr = string.Empty;
						result = false;
					}
					else
					{
						revStr = StrHandling.ConvertByteToString_16(revBuf, 0);
						List<string> list = new List<string>(revStr.Split(new char[]
						{
							' '
						}));
						bool chk = RTU.RevCheck(sendBuf, revBuf, out errorMsg, false, true);
						if (!chk)
						{
							errorMsg = "CheckError";
							result = false;
						}
						else
						{
							list.RemoveRange(0, 3);
							list.RemoveRange(list.Count - 2, 2);
							result = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				errorMsg = "SendError";
				File_Operations.Log(ex.Message);
				result = false;
			}
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			// The watcher is stopped before the port closes, so the close is not reported as a drop.
			if (disposing && this.comPort != null)
			{
				this.watchKeepRunning = false;
				string text = "";
				this.comPort.DisConnect(ref text);
			}
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.groupBoxSerialSettings = new GroupBox();
			this.lblSerialStat = new Label();
			this.btnRefresh = new Button();
			this.cmbCheck = new ComboBox();
			this.cmbStop = new ComboBox();
			this.lblPort = new Label();
			this.lblBaud = new Label();
			this.cmbData = new ComboBox();
			this.lblData = new Label();
			this.cmbBaud = new ComboBox();
			this.lblStop = new Label();
			this.cmbPort = new ComboBox();
			this.lblCheck = new Label();
			this.btnOpenSerial = new Button();
			this.groupBoxSerialSettings.SuspendLayout();
			base.SuspendLayout();
			this.groupBoxSerialSettings.Controls.Add(this.lblSerialStat);
			this.groupBoxSerialSettings.Controls.Add(this.btnRefresh);
			this.groupBoxSerialSettings.Controls.Add(this.cmbCheck);
			this.groupBoxSerialSettings.Controls.Add(this.cmbStop);
			this.groupBoxSerialSettings.Controls.Add(this.lblPort);
			this.groupBoxSerialSettings.Controls.Add(this.lblBaud);
			this.groupBoxSerialSettings.Controls.Add(this.cmbData);
			this.groupBoxSerialSettings.Controls.Add(this.lblData);
			this.groupBoxSerialSettings.Controls.Add(this.cmbBaud);
			this.groupBoxSerialSettings.Controls.Add(this.lblStop);
			this.groupBoxSerialSettings.Controls.Add(this.cmbPort);
			this.groupBoxSerialSettings.Controls.Add(this.lblCheck);
			this.groupBoxSerialSettings.Controls.Add(this.btnOpenSerial);
			this.groupBoxSerialSettings.Dock = DockStyle.Fill;
			this.groupBoxSerialSettings.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.groupBoxSerialSettings.Location = new Point(0, 0);
			this.groupBoxSerialSettings.Name = "groupBoxSerialSettings";
			this.groupBoxSerialSettings.Size = new Size(251, 237);
			this.groupBoxSerialSettings.TabIndex = 18;
			this.groupBoxSerialSettings.TabStop = false;
			this.lblSerialStat.AutoSize = true;
			this.lblSerialStat.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblSerialStat.Location = new Point(10, 218);
			this.lblSerialStat.Name = "lblSerialStat";
			this.lblSerialStat.Size = new Size(83, 15);
			this.lblSerialStat.TabIndex = 12;
			this.lblSerialStat.Text = "Disconnected";
			this.btnRefresh.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.btnRefresh.Location = new Point(176, 17);
			this.btnRefresh.Margin = new Padding(0);
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.Size = new Size(61, 22);
			this.btnRefresh.TabIndex = 11;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.UseVisualStyleBackColor = true;
			this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
			this.cmbCheck.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbCheck.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.cmbCheck.FormattingEnabled = true;
			this.cmbCheck.Items.AddRange(new object[]
			{
				"None",
				"Odd",
				"Even"
			});
			this.cmbCheck.Location = new Point(73, 110);
			this.cmbCheck.Name = "cmbCheck";
			this.cmbCheck.Size = new Size(95, 23);
			this.cmbCheck.TabIndex = 9;
			this.cmbStop.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbStop.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.cmbStop.FormattingEnabled = true;
			this.cmbStop.Items.AddRange(new object[]
			{
				"1",
				"2"
			});
			this.cmbStop.Location = new Point(73, 140);
			this.cmbStop.Name = "cmbStop";
			this.cmbStop.Size = new Size(95, 23);
			this.cmbStop.TabIndex = 10;
			this.lblPort.AutoSize = true;
			this.lblPort.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblPort.Location = new Point(10, 22);
			this.lblPort.Name = "lblPort";
			this.lblPort.Size = new Size(59, 15);
			this.lblPort.TabIndex = 0;
			this.lblPort.Text = "Com Port";
			this.lblBaud.AutoSize = true;
			this.lblBaud.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblBaud.Location = new Point(10, 52);
			this.lblBaud.Name = "lblBaud";
			this.lblBaud.Size = new Size(57, 15);
			this.lblBaud.TabIndex = 1;
			this.lblBaud.Text = "Baudrate";
			this.cmbData.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbData.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.cmbData.FormattingEnabled = true;
			this.cmbData.Items.AddRange(new object[]
			{
				"8"
			});
			this.cmbData.Location = new Point(73, 80);
			this.cmbData.Name = "cmbData";
			this.cmbData.Size = new Size(95, 23);
			this.cmbData.TabIndex = 8;
			this.lblData.AutoSize = true;
			this.lblData.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblData.Location = new Point(10, 82);
			this.lblData.Name = "lblData";
			this.lblData.Size = new Size(56, 15);
			this.lblData.TabIndex = 2;
			this.lblData.Text = "Data bits";
			this.cmbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbBaud.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.cmbBaud.FormattingEnabled = true;
			this.cmbBaud.Items.AddRange(new object[]
			{
				"300",
				"600",
				"1200",
				"2400",
				"4800",
				"9600",
				"19200",
				"38400",
				"57600",
				"115200"
			});
			this.cmbBaud.Location = new Point(73, 50);
			this.cmbBaud.Name = "cmbBaud";
			this.cmbBaud.Size = new Size(95, 23);
			this.cmbBaud.TabIndex = 7;
			this.lblStop.AutoSize = true;
			this.lblStop.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblStop.Location = new Point(10, 142);
			this.lblStop.Name = "lblStop";
			this.lblStop.Size = new Size(48, 15);
			this.lblStop.TabIndex = 4;
			this.lblStop.Text = "Stop bit";
			this.cmbPort.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cmbPort.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.cmbPort.FormattingEnabled = true;
			this.cmbPort.Location = new Point(73, 20);
			this.cmbPort.Name = "cmbPort";
			this.cmbPort.Size = new Size(93, 23);
			this.cmbPort.TabIndex = 6;
			this.lblCheck.AutoSize = true;
			this.lblCheck.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.lblCheck.Location = new Point(10, 112);
			this.lblCheck.Name = "lblCheck";
			this.lblCheck.Size = new Size(37, 15);
			this.lblCheck.TabIndex = 3;
			this.lblCheck.Text = "Parity";
			this.btnOpenSerial.Font = new Font("Arial", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			this.btnOpenSerial.Location = new Point(37, 177);
			this.btnOpenSerial.Name = "btnOpenSerial";
			this.btnOpenSerial.Size = new Size(181, 32);
			this.btnOpenSerial.TabIndex = 5;
			this.btnOpenSerial.Text = "Connect";
			this.btnOpenSerial.UseVisualStyleBackColor = true;
			this.btnOpenSerial.Click += new EventHandler(this.btnOpenSerial_Click);
			base.AutoScaleMode = AutoScaleMode.None;
			base.Controls.Add(this.groupBoxSerialSettings);
			base.Margin = new Padding(2);
			base.Name = "ComControl";
			base.Size = new Size(251, 237);
			this.groupBoxSerialSettings.ResumeLayout(false);
			this.groupBoxSerialSettings.PerformLayout();
			base.ResumeLayout(false);
		}

		/// <summary>
		/// Converts the received bytes to hex text and forwards them to DataReceived subscribers.
		/// </summary>
		private void uartPort_DataReceived(byte[] data)
		{
			string errorMsg = "";
			this.DataReceived(DHConverter.ArrayToHexStr(data, ref errorMsg));
		}

		private SerialClient comPort;

		/// <summary>
		/// Cleared by OpenCloseCom to make WatchPortState exit quietly; set back to true just before
		/// each new watcher starts.
		/// </summary>
		private bool watchKeepRunning = false;

		/// <summary>
		/// Set by SetCmbBaudAndLock; while true, ChangeOpenBtn never re-enables the four format
		/// combos.
		/// </summary>
		private bool Locked = false;

		private Thread watchThread;

		private IContainer components = null;

		private GroupBox groupBoxSerialSettings;

		private Button btnRefresh;

		private ComboBox cmbCheck;

		private ComboBox cmbStop;

		private Label lblPort;

		private Label lblBaud;

		private ComboBox cmbData;

		private Label lblData;

		private ComboBox cmbBaud;

		private Label lblStop;

		private ComboBox cmbPort;

		private Label lblCheck;

		private Button btnOpenSerial;

		private Label lblSerialStat;

		private enum OpenBtnState
		{
			OPEN = 1,
			CLOSE
		}
	}
}
