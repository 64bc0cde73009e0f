/*
 * Stand-in for the BLE meter (the device is not here): the one device that the Windows Runtime
 * stand-in's watchers find and that BluetoothLEDevice connects to. Settings, read from the
 * environment (the name once, the others on each use):
 *   BLE_METER_NAME     its advertised name, default "DCM-METER-A1B2C3"; the unlock key is the last
 *                      six characters written twice
 *   BLE_METER_ADDRESS  its Bluetooth address, default "c4:7f:51:01:02:03"
 *   BLE_METER_REFUSES_WRITES  set to 1, the meter refuses every write, of a value or of a
 *                      notification setting, with a protocol error, as a meter that wants the host
 *                      paired first does
 * GATT table:
 *   0x180A device information: 0x2A24 (read) the model text
 *   0xFFC0 unlock: 0xFFC1 (write); 0xFFC2 (notify) 00 when the key was written, 01 otherwise
 *   0x0001 Modbus: 0x0002 (write) an RTU request; 0x0003 (notify) the reply that the Modbus meter
 *          stand-in (stubs/MeterStub/ModbusMeter.cs) gives, nothing when it gives none
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MeterStub;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace WindowsRuntimeStub
{
    internal static class SimulatedMeter
    {
        internal static readonly string Name = Environment.GetEnvironmentVariable("BLE_METER_NAME") ?? "DCM-METER-A1B2C3";
        internal static string Address => (Environment.GetEnvironmentVariable("BLE_METER_ADDRESS") ?? "c4:7f:51:01:02:03").ToLowerInvariant();
        /// <summary>Windows' form: the host radio's address, '-', the device's address.</summary>
        internal static string Id => "BluetoothLE#BluetoothLE00:1a:7d:da:71:0a-" + Address;
        internal static ulong AddressValue => ulong.Parse(Address.Replace(":", ""), NumberStyles.HexNumber);
        internal static bool RefusesWrites => Environment.GetEnvironmentVariable("BLE_METER_REFUSES_WRITES") == "1";
        internal const string ModelText = "DCM BLE Meter";
        internal const short SignalStrength = -62;
        internal const int AdvertisingIntervalMs = 100;

        /// <summary>One radio: watcher events are raised one at a time under this lock.</summary>
        internal static readonly object Radio = new object();

        /// <summary>The 128-bit form of a Bluetooth SIG short id.</summary>
        internal static Guid Uuid(ushort shortId)
        {
            return new Guid(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
        }

        internal static IReadOnlyList<GattDeviceService> BuildServices(BluetoothLEDevice device)
        {
            var model = new GattCharacteristic(device, Uuid(0x2A24), GattCharacteristicProperties.Read,
                new[] { new GattPresentationFormat(GattPresentationFormatTypes.Utf8) }, read: () => Encoding.UTF8.GetBytes(ModelText));

            var unlockNotify = new GattCharacteristic(device, Uuid(0xFFC2), GattCharacteristicProperties.Notify, null);
            var unlockWrite = new GattCharacteristic(device, Uuid(0xFFC1), GattCharacteristicProperties.Write, null,
                write: data => unlockNotify.Notify(new byte[] { (byte)(IsKey(data) ? 0x00 : 0x01) }));

            var modbusNotify = new GattCharacteristic(device, Uuid(0x0003), GattCharacteristicProperties.Notify, null);
            var modbusWrite = new GattCharacteristic(device, Uuid(0x0002), GattCharacteristicProperties.Write, null,
                write: data =>
                {
                    byte[] reply = ModbusMeter.AnswerRtu(data);
                    if (reply != null) modbusNotify.Notify(reply);
                });

            return new[]
            {
                new GattDeviceService(device, Uuid(0x180A), new[] { model }),
                new GattDeviceService(device, Uuid(0xFFC0), new[] { unlockWrite, unlockNotify }),
                new GattDeviceService(device, Uuid(0x0001), new[] { modbusWrite, modbusNotify }),
            };
        }

        /// <summary>The key is the name's last six characters twice, in ASCII.</summary>
        private static bool IsKey(byte[] data)
        {
            if (Name.Length < 6) return false;
            string six = Name.Substring(Name.Length - 6);
            return Encoding.ASCII.GetString(data) == six + six;
        }
    }
}
