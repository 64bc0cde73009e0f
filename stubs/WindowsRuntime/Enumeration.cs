/*
 * Stand-in for Windows.Devices.Enumeration, the Windows Runtime device enumeration API, as the BLE
 * code uses it. The only device it knows is the simulated BLE meter (SimulatedMeter.cs): a device
 * watcher reports it as Added once started, then EnumerationCompleted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;
using WindowsRuntimeStub;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5,
    }

    public enum DeviceAccessStatus
    {
        Unspecified = 0,
        Allowed = 1,
    }

    public sealed class DeviceInformationPairing
    {
        /// <summary>The simulated meter is never paired with this host.</summary>
        public bool IsPaired { get; internal set; }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; private set; }

        internal DeviceInformation()
        {
            Id = SimulatedMeter.Id;
            Name = SimulatedMeter.Name;
            Pairing = new DeviceInformationPairing();
        }

        /// <summary>An unknown id fails the operation, as Windows does ("Element not found").</summary>
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            if (deviceId != SimulatedMeter.Id)
            {
                var failed = new TaskCompletionSource<DeviceInformation>();
                failed.SetException(new ArgumentException("Element not found.", nameof(deviceId)));
                return new AsyncOperation<DeviceInformation>(failed.Task);
            }
            return AsyncOperation<DeviceInformation>.Done(new DeviceInformation());
        }

        /// <summary>
        /// The filter and the extra properties are not looked at: the one device around is a BLE
        /// device, which every filter the BLE code passes lets through.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }

        /// <summary>
        /// The simulated meter's properties never change and the watcher never raises Updated, so
        /// an update has nothing to merge.
        /// </summary>
        public void Update(DeviceInformationUpdate updateInfo)
        {
        }
    }

    public sealed class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        // Never raised: the meter's properties never change and it does not go away.
#pragma warning disable CS0067
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
#pragma warning restore CS0067
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        private bool started;

        internal DeviceWatcher()
        {
        }

        /// <summary>Reports the meter from a pool thread, as Windows raises watcher events.</summary>
        public void Start()
        {
            if (started) throw new InvalidOperationException("The watcher is already started.");
            started = true;
            Task.Run(() =>
            {
                lock (SimulatedMeter.Radio)
                {
                    if (!started) return;
                    Added?.Invoke(this, new DeviceInformation());
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        public void Stop()
        {
            lock (SimulatedMeter.Radio)
            {
                if (!started) return;
                started = false;
            }
            Stopped?.Invoke(this, null);
        }
    }
}
