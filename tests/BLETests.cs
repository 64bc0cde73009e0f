/*
 * Drives the library's BLE search and link code against the simulated meter and checks what a
 * caller sees. Search goes through the static BLEClient.SearchBLEDCM and the watcher in BLEHelper.
 * The link is tested two ways: BLEClient, whose Connect writes the unlock key, and
 * BLEHelper.BLEModel, which picks services and characteristics by their short ids written in
 * decimal. Every link test takes its device from the shared Meter search, builds a fresh client or
 * model, and ends with DisConnect. Some tests change environment variables that the meter reads on
 * each use; that works only because the assembly runs one test at a time.
 */
using System;
using System.Linq;
using System.Threading;
using BLE;
using MeterConnection;
using Protocol_Tool;
using Xunit;

namespace MeterBus.Tests
{
    /// <summary>
    /// Jobs J23 (search BLE devices) and J24 (BLE link) through BLEHelper and BLEClient, on the
    /// Windows Runtime stand-in's simulated BLE meter (stubs/WindowsRuntime, default settings).
    /// </summary>
    public class BLETests
    {
        // The stand-in meter's signal strength and model text.
        private const int MeterRssi = -62;
        /// <summary>
        /// Compared with the UTF-8 decoding of the value read from 0x2A24, so it must match the
        /// meter's ModelText character for character.
        /// </summary>
        private const string MeterModel = "DCM BLE Meter";

        /// <summary>
        /// Null stays null, so Assert.Equal can tell a missing reply from an empty one; otherwise
        /// gives uppercase pairs joined by spaces, e.g. {0x01, 0x03} gives "01 03".
        /// </summary>
        private static string ToHex(byte[] bytes) => bytes == null ? null : string.Join(" ", bytes.Select(b => b.ToString("X2")));

        /// <summary>The meter as a caller finds it: the DCM device of a search.</summary>
        private static readonly Lazy<BLEInfoModel> Meter = new Lazy<BLEInfoModel>(() =>
        {
            string errorMsg = "";
            // Lazy's default mode keeps a thrown exception as well as a value: if no device name
            // contains "DCM", First throws and every later use of Meter fails with that same
            // exception.
            return BLEClient.SearchBLEDCM(ref errorMsg).Values.First(d => d.Name.Contains("DCM"));
        });

        /// <summary>
        /// A client that is connected and unlocked, ready to send; the caller must DisConnect it.
        /// </summary>
        private static BLEClient Connected()
        {
            var client = new BLEClient();
            client.SetBLEInfo(Meter.Value.Id, Meter.Value.Name);
            string errorMsg = "";
            // errorMsg is the assertion message, so a failed connect shows the library's reason.
            Assert.True(client.Connect(ref errorMsg), errorMsg);
            return client;
        }

        private static BLEHelper.BLEModel OpenModel()
        {
            string errorMsg = "";
            // 3000 is passed as the wait argument; a null model means the device was not opened.
            var model = BLEHelper.BLEModel.GetModelByID(Meter.Value.Id, ref errorMsg, 3000);
            Assert.NotNull(model);
            return model;
        }

        #region J23 搜索

        [Fact]
        public void J23_SearchBLEDCM_FindsTheMeterByName()
        {
            string errorMsg = "";
            var list = BLEClient.SearchBLEDCM(ref errorMsg);

            // Assert.Single with a predicate requires exactly one DCM entry, so a device listed
            // twice fails here too.
            var meter = Assert.Single(list.Values, d => d.Name.Contains("DCM"));
            // The short id is the address part of Windows' device id.
            Assert.Matches("^([0-9a-f]{2}:){5}[0-9a-f]{2}$", meter.Simpleid);
            // The meter's id is the host radio part, a '-', and then the device address, so the
            // short id must be exactly that last part.
            Assert.EndsWith("-" + meter.Simpleid, meter.Id);
            Assert.Equal(MeterRssi, meter.RSSI);
        }

        [Fact]
        public void J23_DevicesList_ShowsTheMeterWithItsStrengthAfterStart()
        {
            var helper = new BLEHelper();
            helper.StartBleDeviceWatcher();
            try
            {
                // Added lists the device without a strength; the next advertisement shows it.
                for (int i = 0; i < 30 && helper.DevicesList.Count == 0; i++) Thread.Sleep(100);
                // This fails both when the loop ran out with an empty list and when the meter was
                // added more than once.
                var meter = Assert.Single(helper.DevicesList.Values);
                Assert.Equal(Meter.Value.Id, meter.Id);
                Assert.Equal(Meter.Value.Name, meter.Name);
                Assert.Equal(MeterRssi, meter.RSSI);
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave the watcher raising
                // events into later tests.
                helper.StopBleDeviceWatcher();
            }
        }

        [Fact]
        public void J23_DevicesList_CanBeReadWhileTheWatcherAddsTheMeter()
        {
            var helper = new BLEHelper();
            var done = new ManualResetEventSlim();
            Exception error = null;
            // The reader calls the DevicesList getter in a tight loop and keeps the first
            // exception. Without the catch, an exception on this thread would end the process
            // instead of failing the test.
            var reader = new Thread(() => { try { while (!done.IsSet) { var list = helper.DevicesList; } } catch (Exception e) { error = e; } });
            reader.Start();
            // Each start has the watcher add the meter on another thread.
            for (int i = 0; i < 300 && error == null; i++) { helper.StartBleDeviceWatcher(); Thread.Sleep(2); }
            done.Set();
            // Join waits for the reader to stop, so the error it wrote can be read safely
            // afterwards.
            reader.Join();
            helper.StopBleDeviceWatcher();
            Assert.Null(error);
        }

        [Fact]
        public void J23_SearchBLEDCM_FindsAMeterWhoseAddressStartsWithZero()
        {
            string saved = Environment.GetEnvironmentVariable("BLE_METER_ADDRESS");
            // The meter parses this address to the number 0x0A1B2C3D4E5F, in which a plain hex
            // conversion drops the leading zero digit. The expected short id keeps all twelve
            // digits.
            Environment.SetEnvironmentVariable("BLE_METER_ADDRESS", "0a:1b:2c:3d:4e:5f");
            try
            {
                string errorMsg = "";
                // The search is called directly rather than through Meter, which may already hold
                // the default address.
                var meter = Assert.Single(BLEClient.SearchBLEDCM(ref errorMsg).Values);
                Assert.Equal("0a:1b:2c:3d:4e:5f", meter.Simpleid);
            }
            finally
            {
                // Passing back null removes the variable if it was not set before, so later tests
                // get the default address again.
                Environment.SetEnvironmentVariable("BLE_METER_ADDRESS", saved);
            }
        }

        #endregion

        #region J24 连接、收发、读特征、断开

        [Fact]
        public void J24_Connect_UnlocksWithTheKeyFromTheName()
        {
            var client = new BLEClient();
            // Connect derives the key from this name. For the default name the key is its last six
            // characters written twice, and the meter answers 00 on 0xFFC2.
            client.SetBLEInfo(Meter.Value.Id, Meter.Value.Name);
            string errorMsg = "";

            Assert.True(client.Connect(ref errorMsg), errorMsg);
            Assert.True(client.isConnected);
            Assert.True(client.DisConnect(ref errorMsg));
        }

        [Theory]
        [InlineData(false, null, "BLEID Not Ready")]   // Connect before SetBLEInfo
        [InlineData(true, "DCM-METER-000000", "")]     // a wrong name gives a wrong key: the meter answers 01
        public void J24_Connect_IsRefusedWithoutIdOrWithAWrongName(bool setInfo, string name, string expectedError)
        {
            var client = new BLEClient();
            if (setInfo) client.SetBLEInfo(Meter.Value.Id, name);
            string errorMsg = "";

            // A key refusal fails Connect but leaves errorMsg as "", as the second row shows; only
            // the missing id sets a message.
            Assert.False(client.Connect(ref errorMsg));
            Assert.Equal(expectedError, errorMsg);
            // Called whatever state the failed connect left behind; its result is ignored.
            client.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_SendData_ReturnsTheMetersModbusReplyAndDisConnectEndsTheLink()
        {
            var client = Connected();
            string errorMsg = "";

            // U1 = 230.1 (43 66 19 9A) from register 0.
            byte[] reply = client.SendData(Modbus.RTU.AddCRC("01 03 00 00 00 02"), ref errorMsg);

            // Request: address 1, function 3, start register 0, two registers. Reply: address 1,
            // function 3, four data bytes, then the CRC that AddCRC appends.
            Assert.Equal(ToHex(Modbus.RTU.AddCRC("01 03 04 43 66 19 9A")), ToHex(reply));
            Assert.True(client.DisConnect(ref errorMsg));
            Assert.False(client.isConnected);
        }

        [Theory]
        [InlineData("02 03 00 00 00 02", "TimeOut")]   // for another address: no notification comes
        [InlineData("", "BufferNull")]
        public void J24_SendData_GivesNullWithoutAReply(string request, string expectedError)
        {
            var client = Connected();
            string errorMsg = "";
            // The empty row is sent as a zero-length array without a CRC, so SendData sees an
            // empty buffer.
            byte[] data = request.Length == 0 ? new byte[0] : Modbus.RTU.AddCRC(request);

            // 500 is passed as SendData's wait. A request for address 2 gets no answer from the
            // Modbus meter, so no notification arrives and the call ends with "TimeOut". An empty
            // buffer is refused as "BufferNull".
            Assert.Null(client.SendData(data, ref errorMsg, 500));
            Assert.Equal(expectedError, errorMsg);
            client.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_SendDataNoWait_RaisesDataReceivedWithTheReply()
        {
            var client = Connected();
            string errorMsg = "";
            byte[] received = null;
            var arrived = new ManualResetEventSlim();
            // The handler runs on the notification's thread. received is written before Set, and
            // the test reads it only after Wait returns.
            client.DataReceived += data => { received = data; arrived.Set(); };

            Assert.True(client.SendDataNoWait(Modbus.RTU.AddCRC("01 03 00 00 00 02"), ref errorMsg), errorMsg);

            // The wait is bounded at 2000 ms so that a missing event fails the test instead of
            // hanging it.
            Assert.True(arrived.Wait(2000));
            Assert.Equal(ToHex(Modbus.RTU.AddCRC("01 03 04 43 66 19 9A")), ToHex(received));
            client.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_BLEModel_ReadsTheModelTextFromDeviceInformation()
        {
            var model = OpenModel();
            string errorMsg = "";

            Assert.True(model.isConnected);
            Assert.True(model.GetCharacteristic("DeviceInformation", ref errorMsg));
            // 0x2A24 (model number string) is named by its short id in decimal.
            byte[] data = model.GetData("10788", ref errorMsg);

            Assert.Equal(MeterModel, System.Text.Encoding.UTF8.GetString(data));
            model.DisConnect(ref errorMsg);
        }

        [Theory]
        [InlineData("DeviceInformation", "1", "Characteristic Error")]
        [InlineData("65472", "65473", "Can Not Read")]       // the unlock write characteristic
        public void J24_BLEModel_GetData_RefusesWhatItCannotRead(string service, string characteristic, string expectedError)
        {
            var model = OpenModel();
            string errorMsg = "";

            // 65472 is 0xFFC0, the unlock service; 65473 is 0xFFC1, which the meter declares with
            // Write only. "1" is not a characteristic of DeviceInformation at all.
            Assert.True(model.GetCharacteristic(service, ref errorMsg));
            Assert.Null(model.GetData(characteristic, ref errorMsg));
            Assert.Equal(expectedError, errorMsg);
            model.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_BLEModel_GetCharacteristic_IsFalseForAnUnknownService()
        {
            var model = OpenModel();
            string errorMsg = "";

            // 4660 is 0x1234, which is none of the meter's three services (0x180A, 0xFFC0,
            // 0x0001).
            Assert.False(model.GetCharacteristic("4660", ref errorMsg));
            Assert.Equal("GetCharacteristicError", errorMsg);
            // A send by names fails there too.
            Assert.False(model.SendData(new byte[] { 1 }, ref errorMsg, "4660", "2"));
            model.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_BLEModel_WritesTheMeterRefusesAreFailures()
        {
            var model = OpenModel();
            string errorMsg = "";
            // Hooked before the variable is set, so this first notification write is accepted.
            Assert.True(model.HookNotify("65472", "65474", ref errorMsg), errorMsg);
            // The meter reads this variable on every write, so setting it in the middle of the
            // test changes only the calls that follow.
            Environment.SetEnvironmentVariable("BLE_METER_REFUSES_WRITES", "1");
            try
            {
                // Notifications off, notifications on, a value.
                Assert.False(model.UnhookNotify(ref errorMsg));
                Assert.False(model.HookNotify("65472", "65474", ref errorMsg));
                Assert.False(model.SendData(new byte[] { 1 }, ref errorMsg, "65472", "65473"));
                // Only the last call's message is checked: the value write fails with
                // "ProtocolError".
                Assert.Equal("ProtocolError", errorMsg);
            }
            finally
            {
                // Cleared before DisConnect, so the disconnect and every later test see a meter
                // that accepts writes.
                Environment.SetEnvironmentVariable("BLE_METER_REFUSES_WRITES", null);
            }
            model.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_BLEModel_HookNotifyAgainAfterASend_RaisesDataReceivedOncePerReply()
        {
            var model = OpenModel();
            string errorMsg = "";
            int replies = 0;
            // Counted with Interlocked because DataReceived is raised on the notification thread.
            model.DataReceived += data => Interlocked.Increment(ref replies);

            // Hook 0xFFC2, write to 0xFFC1 (selecting it), then hook and write again.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(model.HookNotify("65472", "65474", ref errorMsg), errorMsg);
                // The byte 1 is not the key, so each write makes the meter notify 01 once on
                // 0xFFC2. With one handler per hook kept, the count is 1 + 1 = 2; a second hook
                // that added another handler would give 1 + 2 = 3.
                Assert.True(model.SendData(new byte[] { 1 }, ref errorMsg, "65472", "65473"), errorMsg);
                // Gives each notification time to arrive before the next round.
                Thread.Sleep(300);
            }

            Assert.Equal(2, replies);
            model.DisConnect(ref errorMsg);
        }

        [Fact]
        public void J24_BLEModel_DisConnect_UnhooksAndLetsGoOfTheDevice()
        {
            var model = OpenModel();
            string errorMsg = "";
            // Hooks the Modbus notify characteristic 0x0003 of service 0x0001, so DisConnect has a
            // hook to remove.
            Assert.True(model.HookNotify("1", "3", ref errorMsg), errorMsg);

            Assert.True(model.DisConnect(ref errorMsg), errorMsg);

            Assert.False(model.isConnected);
            // Nothing is selected or held any more to write to.
            Assert.False(model.SendData(new byte[] { 1 }, ref errorMsg));
        }

        #endregion
    }
}
