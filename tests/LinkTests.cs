// Jobs J17-J22: the serial, TCP and UDP links against the meter stand-in (stubs/MeterStub), which
// the test script starts first. Its settings come from the environment with the stand-in's
// defaults; serial tests need LD_PRELOAD=stubs/MeterStub/ptyshim.so for Mono to open the pty.
// All serial tests share one line, so every port opened is closed in a finally block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MeterConnection;
using Protocol_Tool;
using SerialPortPackage;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>The stand-in's settings and the reply it gives to a read of U1..U3.</summary>
    internal static class MeterStand
    {
        public static string Link => Env("METER_SERIAL_LINK", "/dev/ttyUSB0");
        public static int TcpPort => int.Parse(Env("METER_TCP_PORT", "1502"));
        public static int UdpPort => int.Parse(Env("METER_UDP_PORT", "1503"));
        public static byte Address => byte.Parse(Env("METER_ADDRESS", "1"));

        /// <summary>Read 6 holding registers from 0: the voltages U1, U2, U3 (float each).</summary>
        public static byte[] ReadPdu => new byte[] { Address, 0x03, 0x00, 0x00, 0x00, 0x06 };
        public static string ReadHex => Address.ToString("X2") + " 03 00 00 00 06";
        public static byte[] ReadRtu => Modbus.RTU.AddCRC(ReadPdu);

        /// <summary>The stand-in's table holds U1..U3 = 230.1, 230.2, 230.3.</summary>
        public static void AssertVoltages(byte[] reply, int offset = 0)
        {
            Assert.NotNull(reply);
            Assert.Equal(new byte[] { Address, 0x03, 12 }, reply.Skip(offset).Take(3).ToArray());
            float[] values = Enumerable.Range(0, 3)
                .Select(i => BitConverter.ToSingle(reply.Skip(offset + 3 + 4 * i).Take(4).Reverse().ToArray(), 0))
                .ToArray();
            Assert.Equal(new[] { 230.1f, 230.2f, 230.3f }, values);
        }

        public static void AssertRtuVoltages(byte[] reply)
        {
            Assert.NotNull(reply);
            Assert.Equal(17, reply.Length);
            Assert.True(Modbus.CRC.IsCrcOK(reply));
            AssertVoltages(reply);
        }

        /// <summary>The reply to ReadRtu as the library writes hex text.</summary>
        public static string ReplyHex => SYS_Tools.DH_Tools.StrHandling.ConvertByteToString_16(Modbus.RTU.AddCRC(
            new byte[] { Address, 0x03, 12, 0x43, 0x66, 0x19, 0x9A, 0x43, 0x66, 0x33, 0x33, 0x43, 0x66, 0x4C, 0xCD }), 0);

        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    public class LinkTests
    {
        private static IMeterConnection SerialLink(string kind, string port, string baud = "9600")
        {
            switch (kind)
            {
                case "SerialClient": return new SerialClient(port, baud, "None", "8", "One");
                case "SerialClientNative": return new SerialClientNative(port, baud, "None", "8", "One");
                default: return new SerialClient_Modbus(port, baud, "None", "8", "One");
            }
        }

        private static void Close(IMeterConnection link)
        {
            string err = "";
            link.DisConnect(ref err);
        }

        // J17, J19, J20: list the ports, connect, read the voltages both ways, disconnect.
        [Theory]
        [InlineData("SerialClient")]
        [InlineData("SerialClientNative")]
        [InlineData("SerialClient_Modbus")]
        public void SerialLink_ReadsTheMetersVoltages(string kind)
        {
            var ports = new List<string>();
            if (kind == "SerialClient") new SerialClient("COM1", "9600", "None", "8", "One").PortNameInit(ports);
            else if (kind == "SerialClientNative") SerialClientNative.SetPortNameValues(ports);
            else SerialClient_Modbus.SetPortNameValues(ports);
            Assert.Contains(MeterStand.Link, ports);

            IMeterConnection link = SerialLink(kind, MeterStand.Link);
            string err = "";
            try
            {
                Assert.True(link.Connect(ref err), err);
                Assert.True(link.isConnected);

                MeterStand.AssertRtuVoltages(link.SendData(MeterStand.ReadRtu, ref err, 1000));

                Assert.True(link.SendDataNoWait(MeterStand.ReadRtu, ref err), err);
                Thread.Sleep(150);
                MeterStand.AssertRtuVoltages(link.ReadData(ref err, 1000));

                Assert.True(link.DisConnect(ref err), err);
                Assert.False(link.isConnected);
            }
            finally
            {
                Close(link);
            }
        }

        // J19, J20: the list helpers give values the string constructor parses back.
        [Theory]
        [InlineData("SerialClientNative")]
        [InlineData("SerialClient_Modbus")]
        public void SerialLink_ListHelpersOfferTheConstructorsValues(string kind)
        {
            var bauds = new List<string>();
            var dataBits = new List<string>();
            var parities = new List<string>();
            var stopBits = new List<string>();
            if (kind == "SerialClientNative")
            {
                SerialClientNative.SetBauRateValues(bauds);
                SerialClientNative.SetDataBitsValues(dataBits);
                SerialClientNative.SetParityValues(parities);
                SerialClientNative.SetStopBitValues(stopBits);
            }
            else
            {
                SerialClient_Modbus.SetBauRateValues(bauds);
                SerialClient_Modbus.SetDataBitsValues(dataBits);
                SerialClient_Modbus.SetParityValues(parities);
                SerialClient_Modbus.SetStopBitValues(stopBits);
            }
            Assert.Equal(Enum.GetValues(typeof(BaudRates)).Length, bauds.Count);
            Assert.Contains("9600", bauds);
            Assert.Equal(new[] { "5", "6", "7", "8" }, dataBits);
            Assert.Contains("Even", parities);
            Assert.Contains("One", stopBits);

            // The last entry of each list, e.g. 256000 and OnePointFive, parses back.
            if (kind == "SerialClientNative")
                Assert.Equal(BaudRates.BR_256000, new SerialClientNative("x", bauds.Last(), parities.Last(), dataBits.Last(), stopBits.Last()).BaudRate);
            else
                Assert.Equal(BaudRates.BR_256000, new SerialClient_Modbus("x", bauds.Last(), parities.Last(), dataBits.Last(), stopBits.Last()).BaudRate);
        }

        // J17, J19, J20: a port that is not there gives false and a message.
        [Theory]
        [InlineData("SerialClient")]
        [InlineData("SerialClientNative")]
        [InlineData("SerialClient_Modbus")]
        public void SerialLink_MissingPort_ConnectGivesFalse(string kind)
        {
            IMeterConnection link = SerialLink(kind, "/dev/ttyUSB_nothere");
            string err = "";
            Assert.False(link.Connect(ref err));
            Assert.NotEqual("", err);
            Assert.False(link.isConnected);
        }

        // J17, J19, J20: 57600 baud, which both serial panels offer; the reply comes back whole.
        [Theory]
        [InlineData("SerialClient")]
        [InlineData("SerialClientNative")]
        [InlineData("SerialClient_Modbus")]
        public void SerialLink_At57600_ReadsTheReplyWhole(string kind)
        {
            IMeterConnection link = SerialLink(kind, MeterStand.Link, "57600");
            string err = "";
            try
            {
                Assert.True(link.Connect(ref err), err);
                MeterStand.AssertRtuVoltages(link.SendData(MeterStand.ReadRtu, ref err, 1000));
            }
            finally
            {
                Close(link);
            }
        }

        // J17, J19, J20: a request the meter does not answer (another address) gives null after the
        // timeout, also with an earlier reply left unread; SerialClient also gives null when the
        // port is closed.
        [Theory]
        [InlineData("SerialClient")]
        [InlineData("SerialClientNative")]
        [InlineData("SerialClient_Modbus")]
        public void SerialLink_NoReply_GivesNull(string kind)
        {
            IMeterConnection link = SerialLink(kind, MeterStand.Link);
            string err = "";
            byte[] other = Modbus.RTU.AddCRC(new byte[] { (byte)(MeterStand.Address + 1), 0x03, 0x00, 0x00, 0x00, 0x06 });
            try
            {
                Assert.True(link.Connect(ref err), err);
                Assert.Null(link.SendData(other, ref err, 300));
                // The meter still answers after the dropped request.
                MeterStand.AssertRtuVoltages(link.SendData(MeterStand.ReadRtu, ref err, 1000));
                // A reply left unread is not read back as the answer to the next command.
                Assert.True(link.SendDataNoWait(MeterStand.ReadRtu, ref err), err);
                Thread.Sleep(150);
                Assert.True(link.SendDataNoWait(other, ref err), err);
                Assert.Null(link.ReadData(ref err, 300));
            }
            finally
            {
                Close(link);
            }
            if (kind == "SerialClient") Assert.Null(link.SendData(MeterStand.ReadRtu, ref err, 300));
        }

        // J17: a reply no send waits for, arriving a byte at a time, comes through DataReceived
        // once and whole, and ReadData returns it whole.
        [Fact]
        public void SerialClient_RaisesDataReceived_OnceForAReplyNoSendWaitsFor()
        {
            var client = new SerialClient(MeterStand.Link, "9600", "None", "8", "One");
            var pieces = new List<byte[]>();
            client.DataReceived += data => { lock (pieces) pieces.Add(data); };
            string err = "";
            try
            {
                Assert.True(client.Connect(ref err), err);
                Assert.True(client.SendDataNoWait(MeterStand.ReadRtu, ref err));
                MeterStand.AssertRtuVoltages(client.ReadData(ref err, 1000));
                Thread.Sleep(200);
                lock (pieces) MeterStand.AssertRtuVoltages(Assert.Single(pieces));
            }
            finally
            {
                client.DisConnect(ref err);
            }
        }

        // J18: ControlInit lists the port; Modbus sends with and without the CRC check; close.
        [Fact]
        public void ComModel_SendsModbusHexAndChecksTheReply()
        {
            var com = new ComModel();
            var ports = new List<string>();
            com.ControlInit(ports);
            Assert.Contains(MeterStand.Link, ports);
            string err = "", withCrc = "", rev = "";
            try
            {
                Assert.True(com.OpenComPort(MeterStand.Link, "9600", "None", "8", "One", ref err), err);
                Assert.True(com.IsOpen);

                Assert.True(com.SendMessageModbusWithHex(MeterStand.ReadHex.Replace(" ", ""), ref withCrc, ref rev, ref err), err);
                Assert.Equal(SYS_Tools.DH_Tools.StrHandling.ConvertByteToString_16(MeterStand.ReadRtu, 0), withCrc);
                Assert.Equal(MeterStand.ReplyHex, rev);

                rev = "";
                Assert.True(com.SendMessageModbusWithHexWithoutCRCCheck(MeterStand.ReadHex, ref withCrc, ref rev, ref err), err);
                Assert.Equal(MeterStand.ReplyHex, rev);

                Assert.True(com.CloseComPort(ref err), err);
                Assert.False(com.IsOpen);
            }
            finally
            {
                com.CloseComPort(ref err);
            }
        }

        // J18: with a DataReceived subscriber the command is only written and the reply comes as
        // hex text through the event; the send itself then has no reply to check.
        [Fact]
        public void ComModel_WithSubscriber_DeliversTheReplyThroughDataReceived()
        {
            var com = new ComModel();
            var texts = new List<string>();
            var done = new ManualResetEventSlim();
            com.DataReceived += s =>
            {
                lock (texts) texts.Add(s);
                done.Set();
            };
            com.ControlInit(new List<string>());
            string err = "", withCrc = "", rev = "";
            try
            {
                Assert.True(com.OpenComPort(MeterStand.Link, "9600", "None", "8", "One", ref err), err);
                Assert.False(com.SendMessageModbusWithHex(MeterStand.ReadHex, ref withCrc, ref rev, ref err));
                Assert.Equal("CheckError", err);
                Assert.True(done.Wait(2000));
                Thread.Sleep(200);
                lock (texts) Assert.Equal(MeterStand.ReplyHex, Assert.Single(texts));
            }
            finally
            {
                com.CloseComPort(ref err);
            }
        }

        // J18: a request nobody answers gives revError; an exception reply fails the check.
        [Theory]
        [InlineData(1, "03 00 00 00 06", "revError")]
        [InlineData(0, "06 00 00 00 01", "CheckError")]
        public void ComModel_BadExchange_GivesItsError(int otherAddress, string command, string expected)
        {
            var com = new ComModel();
            com.ControlInit(new List<string>());
            string err = "", withCrc = "", rev = "";
            try
            {
                Assert.True(com.OpenComPort(MeterStand.Link, "9600", "None", "8", "One", ref err), err);
                Assert.False(com.SendMessageModbusWithHex(((byte)(MeterStand.Address + otherAddress)).ToString("X2") + " " + command, ref withCrc, ref rev, ref err, 300));
                Assert.Equal(expected, err);
            }
            finally
            {
                com.CloseComPort(ref err);
            }
        }

        // J18: settings that do not parse give InitFails, a port that cannot open Connect failed 01.
        [Theory]
        [InlineData(null, "Fast", "InitFails")]
        [InlineData("/dev/ttyUSB_nothere", "9600", "Connect failed 01")]
        public void ComModel_OpenFails_GivesItsError(string port, string baud, string expected)
        {
            var com = new ComModel();
            string err = "";
            Assert.False(com.OpenComPort(port ?? MeterStand.Link, baud, "None", "8", "One", ref err));
            Assert.Equal(expected, err);
            Assert.False(com.IsOpen);
        }

        // J21: a Modbus TCP read of the voltages, then a write and a separate read.
        [Fact]
        public void TCPClient_ReadsTheMetersVoltages()
        {
            var client = new TCPClient("127.0.0.1", MeterStand.TcpPort);
            string err = "";
            try
            {
                Assert.True(client.Connect(ref err, 1000), err);
                Assert.True(client.isConnected);
                byte[] request = Modbus.TCP.CommandBuilder(MeterStand.ReadPdu, ref err);

                byte[] reply = client.SendData(request, ref err, 1000);
                Assert.True(Modbus.TCP.CheckRev(request, reply, ref err), err);
                MeterStand.AssertVoltages(reply, 6);

                Assert.True(client.SendDataNoWait(request, ref err));
                MeterStand.AssertVoltages(client.ReadData(ref err, 1000), 6);

                Assert.True(client.DisConnect(ref err), err);
                Assert.False(client.isConnected);
            }
            finally
            {
                client.DisConnect(ref err);
            }
        }

        // J21: a port nobody listens on gives false with the refusal's message.
        [Fact]
        public void TCPClient_RefusedPort_GivesFalse()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var client = new TCPClient("127.0.0.1", port);
            string err = "";
            Assert.False(client.Connect(ref err, 1000));
            Assert.NotEqual("", err);
            Assert.False(client.isConnected);
        }

        // J22: the local address list, then an RTU read in datagrams from 127.0.0.1.
        [Fact]
        public void UDPClient_ReadsTheMetersVoltages()
        {
            string err = "";
            List<IPAddress> local = UDPClient.GetAllLocalIPList(ref err);
            Assert.Equal("", err);
            Assert.All(local, ip => Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily));

            var client = new UDPClient(IPAddress.Loopback, MeterStand.UdpPort, IPAddress.Loopback);
            try
            {
                Assert.True(client.Connect(ref err), err);
                Assert.True(client.isConnected);
                MeterStand.AssertRtuVoltages(client.SendData(MeterStand.ReadRtu, ref err, 1000));
                // A reply left unread is not the answer to a request the meter does not answer.
                Assert.True(client.SendDataNoWait(MeterStand.ReadRtu, ref err), err);
                Thread.Sleep(150);
                Assert.Null(client.SendData(Modbus.RTU.AddCRC(new byte[] { (byte)(MeterStand.Address + 1), 0x03, 0, 0, 0, 6 }), ref err, 300));
                Assert.True(client.DisConnect(ref err), err);
                Assert.False(client.isConnected);
                Assert.Null(client.SendData(MeterStand.ReadRtu, ref err, 300));
                Assert.Equal("Disconnected", err);
            }
            finally
            {
                client.DisConnect(ref err);
            }
        }
    }
}
