/*
 * Names of GATT services and characteristics as BLEHelper looks them up, and the text of a value.
 * A service or characteristic is named by its assigned name where the callers use one (the
 * device information service 0x180A is "DeviceInformation"), otherwise by its 16-bit short id in
 * decimal: 0xFFC0 is "65472", 0x0003 is "3". A UUID outside the Bluetooth base gives its full text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace BLE
{
    public static class BLE_Info
    {
        /// <summary>
        /// 蓝牙基础UUID 0000xxxx-0000-1000-8000-00805F9B34FB
        /// </summary>
        private static readonly Guid BaseUuid = new Guid("00000000-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// 调用方使用的服务名
        /// </summary>
        private static readonly Dictionary<uint, string> ServiceNames = new Dictionary<uint, string>
        {
            { 0x180A, "DeviceInformation" },
        };

        /// <summary>
        /// 服务名
        /// </summary>
        public static string GetServiceName(GattDeviceService service)
        {
            uint? shortId = GetShortId(service.Uuid);
            if (shortId == null) return service.Uuid.ToString();
            string name;
            if (ServiceNames.TryGetValue(shortId.Value, out name)) return name;
            return shortId.Value.ToString();
        }

        /// <summary>
        /// 特征名
        /// </summary>
        public static string GetCharacteristicName(GattCharacteristic characteristic)
        {
            uint? shortId = GetShortId(characteristic.Uuid);
            if (shortId == null) return characteristic.Uuid.ToString();
            return shortId.Value.ToString();
        }

        /// <summary>
        /// 按显示格式转成文本：UTF8 为文字，无符号整数（小端）为十进制，其余或无格式为16进制
        /// </summary>
        public static string FormatValueByPresentation(IBuffer value, GattPresentationFormat format, out string converted)
        {
            converted = "";
            byte[] data;
            CryptographicBuffer.CopyToByteArray(value, out data);
            if (data == null) return "";
            if (format != null)
            {
                if (format.FormatType == GattPresentationFormatTypes.Utf8)
                {
                    converted = Encoding.UTF8.GetString(data);
                    return converted;
                }
                if ((format.FormatType == GattPresentationFormatTypes.UInt8 && data.Length == 1)
                    || (format.FormatType == GattPresentationFormatTypes.UInt16 && data.Length == 2)
                    || (format.FormatType == GattPresentationFormatTypes.UInt32 && data.Length == 4))
                {
                    ulong number = 0;
                    for (int i = data.Length - 1; i >= 0; i--) number = number << 8 | data[i];
                    converted = number.ToString();
                    return converted;
                }
            }
            converted = string.Join(" ", data.Select(b => b.ToString("X2")));
            return converted;
        }

        /// <summary>
        /// 基础UUID上的短ID，其他UUID为 null
        /// </summary>
        private static uint? GetShortId(Guid uuid)
        {
            byte[] bytes = uuid.ToByteArray();
            byte[] baseBytes = BaseUuid.ToByteArray();
            for (int i = 4; i < 16; i++)
            {
                if (bytes[i] != baseBytes[i]) return null;
            }
            // ToByteArray puts the first field (the short id) first, low byte first.
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
