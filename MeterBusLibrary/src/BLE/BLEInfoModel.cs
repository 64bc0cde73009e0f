/*
 * Holds one scanned device's ID, short ID, name, liveness and signal strength, updated in place by
 * the watchers and copied for callers.
 */
using Windows.Devices.Enumeration;

namespace BLE
{
    public class BLEInfoModel
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public string Id { get; set; } = "";
        /// <summary>
        /// 简化ID
        /// </summary>
        public string Simpleid { get; set; } = "";
        /// <summary>
        /// 设备名
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// 是否活着
        /// </summary>
        public bool isAlive { get; set; } = false;
        /// <summary>
        /// 信号强度
        /// </summary>
        public int RSSI { get; set; } = int.MinValue;

        /// <summary>
        /// Every call overwrites RSSI and isAlive: a call without rssi clears the strength to
        /// int.MinValue, and remove=false marks the device alive. With info null, the identity
        /// fields stay as they were.
        /// </summary>
        public void UpdateInfo(DeviceInformation info, int rssi = int.MinValue, bool remove = false)
        {
            if (info != null)
            {
                Id = info.Id;
                Name = info.Name;
                // Takes the second '-'-separated part, so "x-y-z" gives "y"; an ID without '-'
                // throws IndexOutOfRangeException.
                Simpleid = info.Id.ToString().Split('-')[1];
            }
            RSSI = rssi;
            isAlive = !remove;
        }


        public BLEInfoModel()
        {
        }

        /// <summary>
        /// Field-by-field copy used to hand out snapshots.
        /// </summary>
        public BLEInfoModel(BLEInfoModel old)
        {
            Id = old.Id;
            Simpleid = old.Simpleid;
            Name = old.Name;
            RSSI = old.RSSI;
            isAlive = old.isAlive;
        }
    }
}
