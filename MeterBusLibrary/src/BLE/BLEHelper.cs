/*
 * Keeps a registry of nearby low-energy devices and gives per-device access to their services and
 * characteristics. BLEHelper runs a device watcher that fills two dictionaries keyed by device ID,
 * while an advertisement watcher only refreshes signal strength on entries already there;
 * DevicesList hands out snapshots of the live ones. A BLEModel is obtained with GetModelByID, then
 * GetCharacteristic must pick a service before GetData, SetCharacteristic, HookNotify or SendData
 * can find characteristics by name. Those calls share the selected service and characteristic
 * fields, and each runs its blocking work on a pool thread that the caller waits on for a fixed
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using SYS_Tools;

namespace BLE
{
    public class BLEHelper
    {
        /// <summary>
        /// Raw watcher entries, holding only devices that arrived with a non-empty name and have
        /// not been removed since; Updated and Removed events are acted on only for IDs found here.
        /// Both dictionaries are concurrent: watcher events, advertisements and DevicesList use
        /// them from different threads.
        /// </summary>
        private ConcurrentDictionary<string, DeviceInformation> devices { get; set; } = new ConcurrentDictionary<string, DeviceInformation>();
        /// <summary>
        /// One model per device ID ever accepted by Added; entries are never deleted, only flagged
        /// not alive, so a device that comes back reuses its model.
        /// </summary>
        private ConcurrentDictionary<string, BLEInfoModel> newDevices { get; set; } = new ConcurrentDictionary<string, BLEInfoModel>();
        /// <summary>
        /// Returns a new dictionary of copies, so callers can keep or change it without touching
        /// the tracked models. A device is listed only when alive and holding a strength from an
        /// advertisement: Added or Updated sets RSSI to int.MinValue, an advertisement at -62 dBm
        /// sets it to -62 and makes it visible, and Removed hides it again.
        /// </summary>
        public Dictionary<string, BLEInfoModel> DevicesList
        {
            get
            {
                Dictionary<string, BLEInfoModel> tempDevices = new Dictionary<string, BLEInfoModel>();
                foreach (BLEInfoModel d in newDevices.Values)
                {
                    if (!d.isAlive || d.RSSI == int.MinValue)
                    {
                        //不存活或无强度的设备
                        continue;
                    }
                    tempDevices.Add(d.Id, new BLEInfoModel(d));
                }
                return tempDevices;
            }
        }

        /// <summary>
        /// Builds a fresh ID-to-name map from the current watcher entries on every read.
        /// </summary>
        private Dictionary<string, string> DevicesID_NameList
        {
            get
            {
                Dictionary<string, string> tempStrings = new Dictionary<string, string>();
                foreach (KeyValuePair<string, DeviceInformation> i in devices)
                {
                    tempStrings.Add(i.Key, i.Value.Name);
                }
                return tempStrings;
            }
        }

        /// <summary>
        /// Shared instance; calling StartBleDeviceWatcher on it replaces its dictionaries.
        /// </summary>
        public static BLEHelper BLESearch = new BLEHelper();

        DeviceWatcher deviceWatcher;
        /// <summary>
        /// Creates and starts a new device watcher and advertisement watcher. Calling it again
        /// first stops the earlier watchers, then replaces both dictionaries. An exception during
        /// setup, such as a radio that is not available, is passed on to the caller.
        /// </summary>
        public void StartBleDeviceWatcher()
        {
            try
            {
                StopBleDeviceWatcher();
                // Extra properties the watcher fetches with each association endpoint.
                string[] requestedProperties = {
                "System.Devices.Aep.DeviceAddress",
                "System.Devices.Aep.IsConnected",
                "System.Devices.Aep.Bluetooth.Le.IsConnectable" };
                // Query filter that limits the watcher to endpoints of one protocol ID.
                string aqsAllBluetoothLEDevices = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

                deviceWatcher = DeviceInformation.CreateWatcher(
                    aqsAllBluetoothLEDevices,
                    requestedProperties,
                    DeviceInformationKind.AssociationEndpoint);
                // Both dictionaries are reset before the handlers are attached, so the first Added
                // events land in empty dictionaries.
                devices = new ConcurrentDictionary<string, DeviceInformation>();
                newDevices = new ConcurrentDictionary<string, BLEInfoModel>();
                deviceWatcher.Added += DeviceWatcher_Added;
                deviceWatcher.Updated += DeviceWatcher_Updated;
                deviceWatcher.Removed += DeviceWatcher_Removed;
                deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                deviceWatcher.Stopped += DeviceWatcher_Stopped;
                deviceWatcher.Start();

                // The advertisement watcher only supplies signal strength; it never adds devices,
                // it only updates models the device watcher already created.
                BLEAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();
                BLEAdvertisementWatcher.Received += AdvertisementWatcher_Received;
                BLEAdvertisementWatcher.Start();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Stops the device watcher and the advertisement watcher that StartBleDeviceWatcher
        /// started and detaches their handlers; the dictionaries keep what was found.
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            try
            {
                if (deviceWatcher != null)
                {
                    deviceWatcher.Added -= DeviceWatcher_Added;
                    deviceWatcher.Updated -= DeviceWatcher_Updated;
                    deviceWatcher.Removed -= DeviceWatcher_Removed;
                    deviceWatcher.EnumerationCompleted -= DeviceWatcher_EnumerationCompleted;
                    deviceWatcher.Stopped -= DeviceWatcher_Stopped;
                    deviceWatcher.Stop();
                    deviceWatcher = null;
                }
                if (BLEAdvertisementWatcher != null)
                {
                    BLEAdvertisementWatcher.Received -= AdvertisementWatcher_Received;
                    BLEAdvertisementWatcher.Stop();
                    BLEAdvertisementWatcher = null;
                }
            }
            catch (Exception)
            {
            }
        }


        BluetoothLEAdvertisementWatcher BLEAdvertisementWatcher;

        /// <summary>
        /// Turns the numeric address into colon-separated lowercase hex and matches it as a
        /// substring of each tracked device ID. For 0xA1B2C3D4E5F6, ToString("x12") gives
        /// "a1b2c3d4e5f6", and the split after every two characters (but not at the end) joins to
        /// "a1:b2:c3:d4:e5:f6".
        /// </summary>
        private void AdvertisementWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string deviceAddress = args.BluetoothAddress.ToString("x12");
            deviceAddress = string.Join(":", Regex.Split(deviceAddress, "(?<=\\G.{2})(?!$)"));

            foreach (string i in newDevices.Keys)
            {
                if (i.Contains(deviceAddress))
                {
                    // Sets the advertised strength and, because remove defaults to false, marks
                    // the device alive again even if the watcher had removed it.
                    newDevices[i].UpdateInfo(null, args.RawSignalStrengthInDBm);
                }
            }

        }

        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo)
        {
            try
            {
                // Events from any watcher other than the current one, and IDs already held, are
                // ignored.
                if (sender == deviceWatcher)
                {
                    if (!devices.ContainsKey(deviceInfo.Id))
                    {
                        // Nameless devices are skipped entirely; since they never enter devices,
                        // later Updated events for them are ignored too, even if a name arrives
                        // then.
                        if (string.IsNullOrEmpty(deviceInfo.Name))
                        {
                            return;
                        }

                        devices.TryAdd(deviceInfo.Id, deviceInfo);

                        BLEInfoModel newModel = new BLEInfoModel();

                        // A model may survive from an earlier removal; it is reused rather than
                        // replaced.
                        if (!newDevices.ContainsKey(deviceInfo.Id))
                        {
                            newDevices.TryAdd(deviceInfo.Id, newModel);
                        }
                        // Fills ID, name and short ID, resets RSSI to int.MinValue and marks the
                        // device alive, so it stays out of DevicesList until an advertisement
                        // arrives.
                        newDevices[deviceInfo.Id].UpdateInfo(deviceInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                DH_Tools.Log(ex.ToString(), "error");
            }

        }

        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                if (sender == deviceWatcher)
                {
                    // Only devices accepted by Added are updated.
                    if (devices.Keys.Contains(deviceInfoUpdate.Id))
                    {
                        if (devices[deviceInfoUpdate.Id] != null)
                        {
                            // Merges the changed properties into the stored DeviceInformation,
                            // then copies ID and name into the model; that UpdateInfo call also
                            // resets RSSI to int.MinValue, hiding the device until its next
                            // advertisement.
                            devices[deviceInfoUpdate.Id].Update(deviceInfoUpdate);
                            newDevices[deviceInfoUpdate.Id].UpdateInfo(devices[deviceInfoUpdate.Id]);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate)
        {
            try
            {
                if (sender == deviceWatcher)
                {
                    if (devices.Keys.Contains(deviceInfoUpdate.Id))
                    {
                        if (devices[deviceInfoUpdate.Id] != null)
                        {
                            // The watcher entry is dropped but the model is kept, flagged not
                            // alive with no strength, so DevicesList leaves it out and a later
                            // Added reuses it.
                            devices.TryRemove(deviceInfoUpdate.Id, out _);
                            newDevices[deviceInfoUpdate.Id].UpdateInfo(null, int.MinValue, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object e)
        {
        }

        /// <summary>
        /// One connected device; instances come only from GetModelByID, which sets ble_Device and
        /// the service list.
        /// </summary>
        public class BLEModel
        {
            IReadOnlyList<GattDeviceService> ble_Services = null;
            /// <summary>
            /// Service chosen by GetCharacteristic; kept and reused while the requested name
            /// matches.
            /// </summary>
            GattDeviceService ble_Service = null;
            /// <summary>
            /// Characteristics of the chosen service; GetData, SetCharacteristic and SendData
            /// search it by name and fail while it is still null.
            /// </summary>
            IReadOnlyList<GattCharacteristic> ble_Characteristics = null;
            /// <summary>
            /// Current characteristic shared by GetData, SetCharacteristic, HookNotify,
            /// UnhookNotify, SendData and the notification handler; whichever call selected it last
            /// decides where SendData writes when no names are given.
            /// </summary>
            GattCharacteristic ble_Characteristic = null;
            /// <summary>
            /// Characteristic whose notifications were enabled; non-null means a hook is active.
            /// </summary>
            GattCharacteristic callback_Characteristic = null;
            BluetoothLEDevice ble_Device;

            /// <summary>
            /// Set by GetData only when the characteristic has exactly one presentation format,
            /// otherwise null.
            /// </summary>
            GattPresentationFormat presentationFormat;
            /// <summary>
            /// Raw buffer from the most recent read in GetData.
            /// </summary>
            IBuffer ble_result;
            public List<string> ServicesNameList { get; set; } = new List<string>();
            public List<string> CharacteristicsNameList { get; set; } = new List<string>();
            /// <summary>
            /// Kept up to date by ConnectionStatusChanged.
            /// </summary>
            public bool isConnected { get; set; } = false;

            /// <summary>
            /// 客户接收消息
            /// </summary>
            public event Action<byte[]> DataReceived
            {
                add
                {
                    // Removing before adding keeps each handler registered at most once:
                    // subscribing the same delegate twice still gives one call per notification.
                    _dataReceived -= value;
                    _dataReceived += value;
                }
                remove
                {
                    _dataReceived -= value;
                }
            }
            private event Action<byte[]> _dataReceived;

            /// <summary>
            /// Retries on a pool thread until a device object is obtained (and, for unpaired
            /// devices, its services can be listed), while the caller blocks for at most timeOut
            /// milliseconds. It returns null with "TimeOut" when the wait runs out, which also ends
            /// the retries, and null with the cause in errorMsg when the task throws, because
            /// task.Result rethrows into the catch.
            /// </summary>
            public static BLEHelper.BLEModel GetModelByID(string id, ref string errorMsg, int timeOut = 15000)
            {
                try
                {
                    bool keepRun = true;
                    Task<BLEHelper.BLEModel> task = Task.Run(() =>
                    {
                        while (keepRun)
                        {
                            _ = DeviceInformation.CreateFromIdAsync(id).AsTask().Result;
                            BluetoothLEDevice ble_Device = BluetoothLEDevice.FromIdAsync(id).AsTask().Result;
                            // FromIdAsync yields null when no device matches; the loop then tries
                            // again at once.
                            if (ble_Device == null) continue;
                            // Unpaired devices must answer a service query before a model is made;
                            // paired ones skip this check.
                            if (!ble_Device.DeviceInformation.Pairing.IsPaired)
                            {
                                GattDeviceServicesResult gattDeviceServicesResult = ble_Device.GetGattServicesAsync().AsTask().Result;
                                if (gattDeviceServicesResult.Status != GattCommunicationStatus.Success)
                                {
                                    ble_Device.Dispose();
                                    continue;
                                }
                            }

                            BLEModel bleDevice = new BLEModel();
                            bleDevice.ble_Device = ble_Device;
                            // Called once directly with null args to set isConnected from the
                            // current status before any change event arrives.
                            bleDevice.ConnectionStatusChanged(ble_Device, null);

                            ble_Device.ConnectionStatusChanged += bleDevice.ConnectionStatusChanged;

                            // Captures the device's service list for lookup by name in
                            // GetCharacteristic.
                            bleDevice.ble_Services = ble_Device.GattServices;
                            return bleDevice;
                        }
                        return null;
                    });
                    // WaitAny returns 0 when the task finished within the limit and -1 on timeout.
                    int index = Task.WaitAny(new Task[] { task }, timeOut);
                    if (index == 0)
                    {
                        return task.Result;
                    }
                    else
                    {
                        keepRun = false;
                        errorMsg = "TimeOut";
                        return null;
                    }

                }
                catch (Exception e)
                {
                    errorMsg = e.GetBaseException().Message;
                    return null;
                }

            }

            /// <summary>
            /// 断开：去除发现，释放设备，isConnected 为 false
            /// </summary>
            public bool DisConnect(ref string errorMsg)
            {
                try
                {
                    if (callback_Characteristic != null)
                    {
                        UnhookNotify(ref errorMsg);
                    }
                    if (ble_Device != null)
                    {
                        ble_Device.ConnectionStatusChanged -= ConnectionStatusChanged;
                        ble_Device.Dispose();
                        ble_Device = null;
                    }
                    ble_Services = null;
                    ble_Service = null;
                    ble_Characteristics = null;
                    ble_Characteristic = null;
                    callback_Characteristic = null;
                    isConnected = false;
                    return true;
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return false;
                }
            }

            /// <summary>
            /// Reports only whether a device object is held; "Disconnected" is set when it is not.
            /// </summary>
            bool Pair(ref string errorMsg)
            {
                try
                {
                    if (ble_Device == null)
                    {
                        errorMsg = "Disconnected";
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return false;
                }

            }

            /// <summary>
            /// Selects a service by its BLE_Info name, requests access and loads its
            /// characteristics uncached, all within a 3000 ms wait. It returns false with
            /// "GetCharacteristicError" in errorMsg when no service matches, access is refused,
            /// discovery fails or the service has no characteristics, and "TimeOut" on a timeout.
            /// </summary>
            public bool GetCharacteristic(string serviceName, ref string errorMsg)
            {
                try
                {
                    IReadOnlyList<GattCharacteristic> characteristics = null;
                    Task<bool> task = Task.Run(() =>
                    {
                        // Reuses the selected service when its name already matches, skipping a
                        // new search.
                        if (ble_Service == null || BLE_Info.GetServiceName(ble_Service) != serviceName)
                        {
                            ble_Service = null;
                            foreach (GattDeviceService service in ble_Services)
                            {
                                string bleServiceName = BLE_Info.GetServiceName(service);
                                if (bleServiceName == serviceName)
                                {
                                    ble_Service = service;
                                    break;
                                }
                            }
                        }
                        if (ble_Service == null)
                            return false;
                        // Only an Allowed answer leads on; any other access status ends with
                        // false.
                        DeviceAccessStatus s = ble_Service.RequestAccessAsync().AsTask().Result;
                        if (s == DeviceAccessStatus.Allowed)
                        {
                            // This 100 ms pause counts against the 3000 ms limit.
                            Thread.Sleep(100);
                            GattCharacteristicsResult result = ble_Service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask().Result;
                            if (result.Status == GattCommunicationStatus.Success)
                            {
                                characteristics = result.Characteristics;
                                ble_Characteristics = characteristics;

                                // CharacteristicsNameList holds the names of this service only.
                                CharacteristicsNameList.Clear();
                                foreach (GattCharacteristic characteristic in characteristics)
                                {
                                    string characteristicName = BLE_Info.GetCharacteristicName(characteristic);
                                    CharacteristicsNameList.Add(characteristicName);
                                }
                                if (CharacteristicsNameList.Count > 0) return true;
                                return false;
                            }
                        }
                        return false;


                    });
                    int index = Task.WaitAny(new Task[] { task }, 3000);
                    if (index == 0)
                    {
                        if (!task.Result) errorMsg = "GetCharacteristicError";
                        return task.Result;
                    }
                    else
                    {
                        errorMsg = "TimeOut";
                        return false;
                    }
                }
                catch (Exception e)
                {
                    errorMsg = e.GetBaseException().Message;
                    return false;
                }

            }

            /// <summary>
            /// Selects the named characteristic from the loaded list and, if it can be read,
            /// returns its bytes read uncached. The task returns an error text that is empty on
            /// success; the caller gets data, which may be null, and errorMsg is written only when
            /// that text is non-empty or the 3000 ms wait expires.
            /// </summary>
            public byte[] GetData(string characteristicsName, ref string errorMsg)
            {
                byte[] data = null;
                try
                {
                    Task<string> task = Task.Run(() =>
                    {
                        // Selecting here changes the characteristic that SendData and the
                        // notification code use next.
                        ble_Characteristic = null;
                        foreach (GattCharacteristic characteristic in ble_Characteristics)
                        {
                            string characteristicName = BLE_Info.GetCharacteristicName(characteristic);
                            if (characteristicName == characteristicsName)
                            {
                                ble_Characteristic = characteristic;
                                break;
                            }
                        }
                        if (ble_Characteristic == null)
                        {
                            return "Characteristic Error";
                        }
                        // The descriptor query only gates the read: its status decides whether to
                        // go on, and its list is not kept.
                        GattDescriptorsResult result = ble_Characteristic.GetDescriptorsAsync(BluetoothCacheMode.Uncached).AsTask().Result;
                        if (result.Status != GattCommunicationStatus.Success)
                        {
                            return "GetDescriptorsError";
                        }
                        presentationFormat = null;
                        // With two or more formats no single one applies, so presentationFormat
                        // stays null.
                        if (ble_Characteristic.PresentationFormats.Count > 0)
                        {
                            if (ble_Characteristic.PresentationFormats.Count.Equals(1))
                            {
                                presentationFormat = ble_Characteristic.PresentationFormats[0];
                            }
                        }
                        GattCharacteristicProperties properties = ble_Characteristic.CharacteristicProperties;
                        if (properties.HasFlag(GattCharacteristicProperties.Read))
                        {
                            GattReadResult gattReadResult = ble_Characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask().Result;
                            if (gattReadResult.Status != GattCommunicationStatus.Success) return gattReadResult.Status.ToString();
                            ble_result = gattReadResult.Value;

                            BLE_Info.FormatValueByPresentation(gattReadResult.Value, presentationFormat, out _);

                            // data is the captured local returned after the wait, so the bytes
                            // reach the caller through it rather than through the task result.
                            CryptographicBuffer.CopyToByteArray(ble_result, out data);
                            if (data == null) return "Data Empty";

                            return "";

                        }
                        else
                        {
                            return "Can Not Read";
                        }

                    });
                    int index = Task.WaitAny(new Task[] { task }, 3000);
                    if (index == 0)
                    {
                        // For a 4-byte read the task returns "", errorMsg keeps its old value and
                        // the 4 bytes are returned.
                        if (task.Result.Length > 0) errorMsg = task.Result + "";
                        return data;
                    }
                    else
                    {
                        errorMsg = "TimeOut";
                        return null;
                    }

                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Points ble_Characteristic at the named characteristic, keeping it when its name
            /// already matches; any new search needs the list loaded by GetCharacteristic.
            /// </summary>
            bool SetCharacteristic(string characteristicsName, ref string errorMsg)
            {
                try
                {
                    if (ble_Characteristic == null || BLE_Info.GetCharacteristicName(ble_Characteristic) != characteristicsName)
                    {
                        ble_Characteristic = null;
                        foreach (GattCharacteristic characteristic in ble_Characteristics)
                        {
                            string characteristicName = BLE_Info.GetCharacteristicName(characteristic);
                            if (characteristicName == characteristicsName)
                            {
                                ble_Characteristic = characteristic;
                                break;
                            }
                        }
                    }
                    if (ble_Characteristic == null)
                    {
                        errorMsg = "Characteristic Error";
                        return false;
                    }
                    return true;

                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return false;
                }

            }

            /// <summary>
            /// 发现
            /// </summary>
            public bool HookNotify(string serviceName, string characteristicsName, ref string errorMsg)
            {
                // Enables notifications on one characteristic of one service, replacing any
                // earlier hook. All steps run inside one 3000 ms wait while UnhookNotify and
                // GetCharacteristic each start their own task with their own 3000 ms wait, so a
                // slow device can make this call report "TimeOut" even though each step finishes.
                try
                {
                    Task<string> task = Task.Run(() =>
                    {
                        string error2 = "";
                        // Clears any previous hook first; its error, such as "Not Hook" when none
                        // exists, is ignored.
                        UnhookNotify(ref error2);
                        if (!GetCharacteristic(serviceName, ref error2))
                        {
                            return error2;
                        }
                        if (!SetCharacteristic(characteristicsName, ref error2))
                        {
                            return error2;
                        }
                        if (ble_Characteristic == null) return "CharacteristicNull";
                        GattCharacteristicProperties properties = ble_Characteristic.CharacteristicProperties;
                        if (properties.HasFlag(GattCharacteristicProperties.Notify) || properties.HasFlag(GattCharacteristicProperties.Indicate))
                        {
                            callback_Characteristic = ble_Characteristic;
                            GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                            GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;

                            // When both flags are set, Indicate is chosen over Notify.
                            if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                            {
                                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                            }
                            else if (properties.HasFlag(GattCharacteristicProperties.Notify))
                            {
                                cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                            }
                            
                            // Register for indications if that is enabled
                            status = callback_Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue).AsTask().Result;
                            // The handler is attached only when the descriptor write succeeds;
                            // otherwise the status, such as "ProtocolError", is the error.
                            if (status == GattCommunicationStatus.Success)
                            {
                                ble_Characteristic.ValueChanged += Characteristic_ValueChanged;

                            }
                            return status == GattCommunicationStatus.Success ? "" : status.ToString();
                        }
                        else
                        {
                            return "CharacteristicCanNotNotify";
                        }
                    });
                    int index = Task.WaitAny(new Task[] { task }, 3000);
                    if (index == 0)
                    {
                        if (task.Result.Length > 0)
                        {
                            errorMsg = task.Result + "";
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        errorMsg = "TimeOut";
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// 去除发现
            /// </summary>
            public bool UnhookNotify(ref string errorMsg)
            {
                // Writes None to the configuration descriptor of the hooked characteristic and, on
                // success, detaches the handler and clears both characteristic fields. With no
                // hook it returns false with "Not Hook"; when the write does not succeed the
                // fields stay set and it returns false with the status as the error.
                try
                {
                    Task<string> task = Task.Run(() =>
                    {
                        if (callback_Characteristic == null)
                            return "Not Hook";
                        GattCharacteristicProperties properties = callback_Characteristic.CharacteristicProperties;

                        if (properties.HasFlag(GattCharacteristicProperties.Notify) || properties.HasFlag(GattCharacteristicProperties.Indicate))
                        {
                            GattCommunicationStatus status = GattCommunicationStatus.AccessDenied;
                            status = callback_Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None).AsTask().Result;

                            if (status == GattCommunicationStatus.Success)
                            {
                                callback_Characteristic.ValueChanged -= Characteristic_ValueChanged;
                                ble_Characteristic = null;
                                callback_Characteristic = null;
                            }
                            return status == GattCommunicationStatus.Success ? "" : status.ToString();
                        }
                        else
                        {
                            return "CharacteristicCanNotNotify";
                        }

                    });
                    int index = Task.WaitAny(new Task[] { task }, 3000);
                    if (index == 0)
                    {
                        if (task.Result.Length > 0)
                        {
                            errorMsg = task.Result + "";
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        errorMsg = "TimeOut";
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            /// <summary>
            /// Writes data to a characteristic, optionally selecting the service and characteristic
            /// first; blank names keep the current selection. For example SendData(bytes, ref err)
            /// with no names writes to whatever GetData, SetCharacteristic or HookNotify selected
            /// last. Null or empty data fails with "BufferNull".
            /// </summary>
            public bool SendData(byte[] data, ref string errorMsg, string serviceName = "", string characteristicsName = "")
            {
                try
                {

                    Task<string> task = Task.Run(() =>
                    {
                        if (data == null || data.Length == 0) return "BufferNull";
                        string error2 = "";
                        if (!string.IsNullOrWhiteSpace(serviceName))
                        {
                            if (!GetCharacteristic(serviceName, ref error2))
                            {
                                return error2;
                            }
                        }


                        if (!string.IsNullOrWhiteSpace(characteristicsName))
                        {
                            if (!SetCharacteristic(characteristicsName, ref error2))
                            {
                                return error2;
                            }
                        }


                        if (ble_Characteristic == null) return "CharacteristicError";
                        // A write the device does not accept gives its status, such as
                        // "ProtocolError", as the error.
                        GattWriteResult result = ble_Characteristic.WriteValueWithResultAsync(data.AsBuffer()).AsTask().Result;
                        return result.Status == GattCommunicationStatus.Success ? "" : result.Status.ToString();
                    });
                    int index = Task.WaitAny(new Task[] { task }, 3000);
                    if (index == 0)
                    {
                        if (task.Result.Length > 0)
                        {
                            errorMsg = task.Result + "";
                            return false;
                        }
                        return true;
                    }
                    else
                    {
                        errorMsg = "TimeOut";
                        return false;
                    }

                }
                catch (Exception e)
                {
                    // Here, unlike the other methods, an exception's message is reported through
                    // errorMsg.
                    errorMsg = e.Message;
                    return false;
                }

            }

            /// <summary>
            /// 也就是发现信息，回调
            /// </summary>
            private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                // Runs on the thread that raises ValueChanged; it copies the pushed value into a
                // new byte array and passes it to every DataReceived handler. Nothing is delivered
                // once either characteristic field has been cleared, and exceptions from handlers
                // are rethrown to the raiser of the event.
                try
                {
                    if (callback_Characteristic == null) return;
                    if (ble_Characteristic == null) return;

                    IBuffer buffer = args.CharacteristicValue;
                    BLE_Info.FormatValueByPresentation(buffer, presentationFormat, out _);
                    byte[] data;
                    CryptographicBuffer.CopyToByteArray(buffer, out data);

                    if (_dataReceived != null)
                    {
                        _dataReceived(data);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            /// <summary>
            /// isConnected becomes false only for a Disconnected status with a non-null DeviceId;
            /// every other status counts as connected.
            /// </summary>
            private void ConnectionStatusChanged(BluetoothLEDevice sender, Object args)
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && ble_Device.DeviceId != null)
                {
                    isConnected = false;
                }
                else
                {
                    isConnected = true;
                }
            }


        }
    }
}
