/*
 * Stand-in for Windows.Devices.Bluetooth.GenericAttributeProfile, the Windows Runtime GATT client
 * API, as the BLE code uses it. Services and characteristics belong to one BluetoothLEDevice
 * object for the simulated meter (SimulatedMeter.cs builds them); once that object is disposed
 * their calls throw ObjectDisposedException. A characteristic notifies only while its client
 * configuration descriptor is set to Notify or Indicate. A write the meter refuses
 * (SimulatedMeter.RefusesWrites) is answered with ProtocolError and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using WindowsRuntimeStub;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3,
    }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0,
        Read = 2,
        Write = 8,
        Notify = 16,
        Indicate = 32,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    /// <summary>The format type codes of the Bluetooth assigned numbers that BLE_Info reads.</summary>
    public static class GattPresentationFormatTypes
    {
        public static byte UInt8 => 0x04;
        public static byte UInt16 => 0x06;
        public static byte UInt32 => 0x08;
        public static byte Utf8 => 0x19;
    }

    public sealed class GattPresentationFormat
    {
        public byte FormatType { get; private set; }

        internal GattPresentationFormat(byte formatType)
        {
            FormatType = formatType;
        }
    }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; private set; }

        internal GattDeviceServicesResult(GattCommunicationStatus status)
        {
            Status = status;
        }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; private set; }

        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }
    }

    /// <summary>The characteristics here have no descriptors besides the client configuration.</summary>
    public sealed class GattDescriptorsResult
    {
        public GattCommunicationStatus Status { get; private set; }

        internal GattDescriptorsResult(GattCommunicationStatus status)
        {
            Status = status;
        }
    }

    public sealed class GattReadResult
    {
        /// <summary>The meter answers every read.</summary>
        public GattCommunicationStatus Status { get; private set; } = GattCommunicationStatus.Success;
        public IBuffer Value { get; private set; }

        internal GattReadResult(IBuffer value)
        {
            Value = value;
        }
    }

    public sealed class GattWriteResult
    {
        public GattCommunicationStatus Status { get; private set; }

        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; private set; }

        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }
    }

    public sealed class GattDeviceService
    {
        public Guid Uuid { get; private set; }
        private readonly BluetoothLEDevice device;
        private readonly IReadOnlyList<GattCharacteristic> characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, IReadOnlyList<GattCharacteristic> characteristics)
        {
            this.device = device;
            Uuid = uuid;
            this.characteristics = characteristics;
        }

        /// <summary>The meter lets every host in.</summary>
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync()
        {
            if (device.Disposed) throw new ObjectDisposedException(nameof(GattDeviceService));
            return AsyncOperation<DeviceAccessStatus>.Done(DeviceAccessStatus.Allowed);
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            if (device.Disposed) throw new ObjectDisposedException(nameof(GattDeviceService));
            return AsyncOperation<GattCharacteristicsResult>.Done(new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
        }
    }

    public sealed class GattCharacteristic
    {
        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public IReadOnlyList<GattPresentationFormat> PresentationFormats { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        private readonly BluetoothLEDevice device;
        /// <summary>What the meter gives on a read.</summary>
        private readonly Func<byte[]> read;
        /// <summary>What the meter does with a written value.</summary>
        private readonly Action<byte[]> write;
        private GattClientCharacteristicConfigurationDescriptorValue configuration = GattClientCharacteristicConfigurationDescriptorValue.None;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties,
            IReadOnlyList<GattPresentationFormat> formats, Func<byte[]> read = null, Action<byte[]> write = null)
        {
            this.device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
            PresentationFormats = formats ?? new GattPresentationFormat[0];
            this.read = read;
            this.write = write;
        }

        public IAsyncOperation<GattDescriptorsResult> GetDescriptorsAsync(BluetoothCacheMode cacheMode)
        {
            CheckLink();
            return AsyncOperation<GattDescriptorsResult>.Done(new GattDescriptorsResult(GattCommunicationStatus.Success));
        }

        /// <summary>A characteristic without Read gives an empty value.</summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            CheckLink();
            byte[] value = read == null ? new byte[0] : read();
            return AsyncOperation<GattReadResult>.Done(new GattReadResult(new ByteBuffer(value)));
        }

        /// <summary>Hands a copy of the value to the meter; a characteristic without Write ignores it.</summary>
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            CheckLink();
            if (SimulatedMeter.RefusesWrites) return AsyncOperation<GattWriteResult>.Done(new GattWriteResult(GattCommunicationStatus.ProtocolError));
            byte[] data = (byte[])((ByteBuffer)value).Bytes.Clone();
            write?.Invoke(data);
            return AsyncOperation<GattWriteResult>.Done(new GattWriteResult(GattCommunicationStatus.Success));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            CheckLink();
            if (SimulatedMeter.RefusesWrites) return AsyncOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.ProtocolError);
            configuration = clientCharacteristicConfigurationDescriptorValue;
            return AsyncOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// The meter pushes a value a little after the write that caused it, from a pool thread;
        /// it is dropped when notifications are off or the link is gone by then.
        /// </summary>
        internal void Notify(byte[] value)
        {
            Task.Delay(20).ContinueWith(_ =>
            {
                if (device.Disposed || configuration == GattClientCharacteristicConfigurationDescriptorValue.None) return;
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
            });
        }

        private void CheckLink()
        {
            if (device.Disposed) throw new ObjectDisposedException(nameof(GattCharacteristic));
        }
    }
}
