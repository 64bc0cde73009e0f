/*
 * Stand-in for Windows.Devices.Bluetooth and Windows.Devices.Bluetooth.Advertisement, the Windows
 * Runtime Bluetooth LE API, as the BLE code uses it. Behind it is the one simulated BLE meter
 * (SimulatedMeter.cs): the advertisement watcher hears it every 100 ms, and a BluetoothLEDevice
 * for its id connects when its GATT services are asked for and lets go when disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using WindowsRuntimeStub;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothCacheMode
    {
        Uncached = 1,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        public string DeviceId { get; private set; }
        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Disconnected;
        /// <summary>The meter's GATT table, one set of objects per device object.</summary>
        public IReadOnlyList<GattDeviceService> GattServices { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal bool Disposed { get; private set; }

        private BluetoothLEDevice()
        {
            DeviceId = SimulatedMeter.Id;
            DeviceInformation = new DeviceInformation();
            GattServices = SimulatedMeter.BuildServices(this);
        }

        /// <summary>Gives null for an id that is not the meter's, as Windows does.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return AsyncOperation<BluetoothLEDevice>.Done(deviceId == SimulatedMeter.Id ? new BluetoothLEDevice() : null);
        }

        /// <summary>Connects to the meter, which is always in reach, and lists its services.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync()
        {
            if (Disposed) throw new ObjectDisposedException(nameof(BluetoothLEDevice));
            SetStatus(BluetoothConnectionStatus.Connected);
            return AsyncOperation<GattDeviceServicesResult>.Done(new GattDeviceServicesResult(GattCommunicationStatus.Success));
        }

        /// <summary>Lets go of the meter: the link drops and the GATT objects stop working.</summary>
        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            SetStatus(BluetoothConnectionStatus.Disconnected);
        }

        private void SetStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus == status) return;
            ConnectionStatus = status;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; private set; }
        public short RawSignalStrengthInDBm { get; private set; }

        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, short rssi)
        {
            BluetoothAddress = address;
            RawSignalStrengthInDBm = rssi;
        }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        private Timer timer;

        /// <summary>Hears the meter's advertisement at once and then every 100 ms until Stop.</summary>
        public void Start()
        {
            lock (SimulatedMeter.Radio)
            {
                if (timer == null) timer = new Timer(Hear, null, 0, SimulatedMeter.AdvertisingIntervalMs);
            }
        }

        public void Stop()
        {
            lock (SimulatedMeter.Radio)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void Hear(object state)
        {
            lock (SimulatedMeter.Radio)
            {
                if (timer == null) return;
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(SimulatedMeter.AddressValue, SimulatedMeter.SignalStrength));
            }
        }
    }
}
