/*
 * Turns a BLEModel from the BLE helper library into an IMeterConnection. The static search methods
 * run the shared device watcher and return its device dictionary. SetBLEInfo stores the chosen id
 * and name, and Connect then opens the model, looks up a characteristic, subscribes to
 * notifications and unlocks the device with a key built from the name. After that, SendData writes
 * a command and waits for the next notification, while SendDataNoWait only writes. Each
 * notification is stored in revTemp under BLERevTempObject and also passed on through
 * DataReceived; Send clears revTemp and RevEnd before writing, then polls RevEnd until a reply
 * arrives or time runs out.
 */
using BLE;
using static BLE.BLEHelper;
using static SYS_Tools.DH_Tools;
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using SYS_Tools;

namespace MeterConnection
{
    public class BLEClient : IMeterConnection
    {
        /// <summary>
        /// Set only through SetBLEInfo. Connect refuses to run while bleID is blank, and it builds
        /// the unlock key from the last six characters of bleName.
        /// </summary>
        private string bleID { get; set; } = "";
        private string bleName { get; set; } = "";
        /// <summary>
        /// Name of the characteristic whose notifications are hooked now. Send and SendNoWait call
        /// HookNotify only when asked for a different name, and DisConnect resets both names to ""
        /// so the next send hooks again.
        /// </summary>
        private string CurrentRevCharacteristic { get; set; } = "";
        private string CurrentSendCharacteristic { get; set; } = "";
        /// <summary>
        /// Latest notification payload. The notification handler replaces it as a whole, and Send
        /// empties it before each write; both of these swaps happen under BLERevTempObject.
        /// </summary>
        private byte[] revTemp { get; set; } = new byte[8];

        private byte[] tempCache = new byte[] { };
        private bool RevOnce = false;
        /// <summary>
        /// Set by the notification handler and polled by Send's wait loop. Any notification at all
        /// ends the wait, not only one that answers the command.
        /// </summary>
        private bool RevEnd = false;
        private DebounceDispatcher debounceDispatcher = new DebounceDispatcher();
        private int fd = 0;
        private object BLERevTempObject { get; set; } = new object();

        private event Action<byte[]> _dataReceived;

        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice leaves one copy, which is invoked once per notification.
        /// </summary>
        public event Action<byte[]> DataReceived
        {
            add
            {
                _dataReceived -= value;
                _dataReceived += value;
            }
            remove
            {
                _dataReceived -= value;
            }
        }

        /// <summary>
        /// Starts the shared watcher and gives it 200 ms. While the list is still empty it re-reads
        /// it up to five times at 100 ms steps, so it waits about 700 ms at most before stopping
        /// the watcher. It returns the watcher's dictionary as is, which may be empty. A null list
        /// ends the polling at once, and any exception gives null with the message in errorMsg.
        /// </summary>
        private static Dictionary<string, BLE.BLEInfoModel> SearchBLE(ref string errorMsg)
        {


            try
            {
                BLEHelper.BLESearch.StartBleDeviceWatcher();
                Thread.Sleep(200);
                var DevicesList = BLEHelper.BLESearch.DevicesList;
                for (int i = 0; i < 5; i++)
                {
                    if (DevicesList != null && DevicesList.Count == 0)
                    {
                        Thread.Sleep(100);
                        DevicesList = BLEHelper.BLESearch.DevicesList;
                    }
                    else
                    {

                        break;
                    }
                }

                BLEHelper.BLESearch.StopBleDeviceWatcher();
                return DevicesList;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Works like SearchBLE but polls for up to 20 rounds until some device name contains
        /// "DCM". A round with an empty list costs 100 ms and a round without such a name costs 500
        /// ms, so the worst case is about 200 + 20 × 500 = 10.2 s. The dictionary returned is the
        /// last one read, whether or not a DCM device was found.
        /// </summary>
        public static Dictionary<string, BLE.BLEInfoModel> SearchBLEDCM(ref string errorMsg)
        {
            try
            {
                BLEHelper.BLESearch.StartBleDeviceWatcher();
                Thread.Sleep(200);
                var DevicesList = BLEHelper.BLESearch.DevicesList;
                for (int i = 0; i < 20; i++)
                {
                    if (DevicesList != null && DevicesList.Count == 0)
                    {
                        Thread.Sleep(100);
                        DevicesList = BLEHelper.BLESearch.DevicesList;
                    }
                    else
                    {
                        var HaveDCM = false;

                        DevicesList = BLEHelper.BLESearch.DevicesList;
                        foreach (var d in DevicesList.Values)
                        {
                            // Logs each name seen with its round number, as "r3:<name>" in round
                            // 3.
                            SYS_Tools.DH_Tools.ConsoleControl.CCLog(string.Format("r{0}:{1}", i, d.Name));
                            if (d.Name.IndexOf("DCM") > -1)
                            {
                                HaveDCM = true;
                                break;
                            }
                        }

                        if (HaveDCM)
                        {
                            break;
                        }

                        Thread.Sleep(500);
                    }
                }

                BLEHelper.BLESearch.StopBleDeviceWatcher();
                return DevicesList;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// True only while a model exists and reports that it is connected. Connect keeps the model
        /// when its later steps fail, so this value reflects the link and not whether unlocking
        /// succeeded.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (bLEModel == null)
                {
                    return false;
                }
                return bLEModel.isConnected;
            }
        }

        /// <summary>
        /// Returns false without touching errorMsg when there is no model. Otherwise it
        /// disconnects, drops the model and clears both cached characteristic names. It returns
        /// true even if the model's own DisConnect wrote an error into errorMsg.
        /// </summary>
        public bool DisConnect(ref string errorMsg)
        {
            try
            {
                if (bLEModel == null)
                {
                    return false;
                }


                bLEModel.DisConnect(ref errorMsg);
                bLEModel = null;//20250218 全断连时如果这里不设为空后续重新连接会异常
                CurrentRevCharacteristic = "";
                CurrentSendCharacteristic = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends on the characteristic names "1"/"2"/"3" and returns the first notification that
        /// arrives within timeOut, or null with errorMsg set.
        /// </summary>
        public byte[] SendData(byte[] sendBuff, ref string errorMsg, int timeOut = 1000)
        {
            try
            {
                var rev = Send(sendBuff, ref errorMsg, "1", "2", "3", timeOut);
                return rev;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        public bool SendDataNoWait(byte[] sendBuffer, ref string errorMsg)
        {
            try
            {
                return SendNoWait(sendBuffer, ref errorMsg, "1", "2", "3");
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// BLE replies come only as the return value of SendData or through DataReceived, so this
        /// always returns null with "No Func".
        /// </summary>
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {
            errorMsg = "No Func";
            return null;
        }

        /// <summary>
        /// Only stores the values; it must be called before Connect.
        /// </summary>
        public void SetBLEInfo(string BLEID, string BLEName)
        {
            bleID = BLEID;
            bleName = BLEName;
        }

        /// <summary>
        /// Steps, in order: require bleID, drop any existing model, open a new one by id with a
        /// fixed 15 s wait, look up "DeviceInformation", subscribe to notifications, then send the
        /// unlock key. The subscription must come before the key is sent, because Send learns of
        /// the reply only through the RevEnd flag that this handler sets.
        /// </summary>
        public bool Connect(ref string errorMsg, int timeOut = 3000)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bleID))
                {
                    errorMsg = "BLEID Not Ready";
                    return false;
                }

                if (bLEModel != null)
                {
                    this.DisConnect(ref errorMsg);
                }


                bLEModel = BLEModel.GetModelByID(bleID, ref errorMsg, 15000);
                if (bLEModel == null)
                {
                    return false;
                }

                var rt = bLEModel.GetCharacteristic("DeviceInformation", ref errorMsg);
                if (!rt)
                {
                    return false;
                }

                // Each Connect builds a new model, so this handler is attached once per model.
                // Under the lock it stores one copy in revTemp for Send and gives a second copy to
                // subscribers on a pool thread. A slow subscriber therefore neither holds the lock
                // nor shares the buffer that Send returns.
                bLEModel.DataReceived += (datapool) =>
                {
                    lock (BLERevTempObject)
                    {
                        byte[] raw = ByteHandling.CopyBuffer(datapool);
                        revTemp = ByteHandling.CopyBuffer(datapool);
                        if (_dataReceived != null)
                        {
                            Task.Run(() => { _dataReceived(raw); });
                        }
                        RevEnd = true;
                    }
                };

                // The key is the last six characters of the name written twice: a name ending in
                // "A1B2C3" gives "A1B2C3A1B2C3", sent as 12 ASCII bytes. A name shorter than six
                // characters makes Substring throw, and the catch reports that through errorMsg.
                var keyname = bleName.Substring(bleName.Length - 6);
                keyname += keyname;
                // Unlocking uses its own service and characteristic names with a 2 s wait.
                // Afterwards CurrentRevCharacteristic is "65474", so the first SendData hooks "3"
                // again.
                var rev = Send(StrHandling.ConvertASCIIToByte(keyname), ref errorMsg, "65472", "65473", "65474", 2000);
                if (rev == null)
                {
                    return false;
                }

                // The key counts as accepted only when the first reply byte is 0. An empty reply
                // throws here and ends in the catch.
                if (rev[0] != 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Hooks the receive characteristic if it is not the current one, then runs the write and
        /// the wait on a pool task. The caller blocks for at most timeOut. The task returns "" on
        /// success or an error text, and the reply comes back through the captured rev.
        /// </summary>
        private byte[] Send(byte[] data, ref string errorMsg, string serviceName = "", string sendCharacteristicsName = "", string revCharacteristicsName = "", int timeOut = 2000)
        {
            byte[] rev = new byte[] { };
            try
            {
                if (!revCharacteristicsName.Equals(CurrentRevCharacteristic))
                {
                    var hook = bLEModel.HookNotify(serviceName, revCharacteristicsName, ref errorMsg);
                    if (!hook)
                    {
                        return null;
                    }
                    CurrentRevCharacteristic = revCharacteristicsName;
                }

                // Shared with the task. It is cleared after WaitAny times out, so the task's poll
                // loop exits on its next 100 ms tick instead of running on.
                bool keeprun = true;
                var task = Task.Run(() =>
                {
                    string sendError = "";
                    // The flags and the buffer are reset before writing, so a notification that
                    // arrived earlier cannot be taken as this command's reply.
                    RevOnce = false;
                    RevEnd = false;
                    lock (BLERevTempObject)
                    {
                        revTemp = new byte[0];
                    }

                    var sendsuccess = bLEModel.SendData(data, ref sendError, serviceName, sendCharacteristicsName);
                    if (!sendsuccess)
                    {
                        return sendError;
                    }

                    CurrentSendCharacteristic = sendCharacteristicsName;

                    // Polling in 100 ms steps means a reply is seen up to 100 ms late: a reply at
                    // 250 ms is picked up on the third tick, at about 300 ms. Because revTemp is
                    // replaced rather than appended, only the last notification before the tick is
                    // returned.
                    while (!RevEnd)
                    {
                        Thread.Sleep(100);
                        if (!keeprun)
                        {
                            return "TimeOut";
                        }
                    }

                    if (keeprun)//超时为false
                    {
                        rev = ByteHandling.CopyBuffer(revTemp);
                        return "";
                    }                
                    return "TimeOut";
                    
                });

                // WaitAny returns 0 when the task finished in time and -1 on timeout. A finished
                // task with a non-empty result means the write failed or the loop gave up, and
                // that text goes to errorMsg.
                var succ = Task.WaitAny(new Task[] { task }, timeOut);
                if (succ == 0)
                {
                    if (task.Result.Length > 0)
                    {
                        errorMsg = task.Result.ToString();
                        return null;
                    }

                    return rev;
                }

                keeprun = false;
                errorMsg = "TimeOut";
                return null;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Hooks the receive characteristic the same way as Send, then writes and returns at once;
        /// any reply reaches callers only through DataReceived.
        /// </summary>
        private bool SendNoWait(byte[] data, ref string errorMsg, string serviceName = "", string sendCharacteristicsName = "", string revCharacteristicsName = "")
        {
            try
            {
                if (!revCharacteristicsName.Equals(CurrentRevCharacteristic))
                {
                    var hook = bLEModel.HookNotify(serviceName, revCharacteristicsName, ref errorMsg);
                    if (!hook)
                    {
                        return false;
                    }

                    CurrentRevCharacteristic = revCharacteristicsName;
                }

                var succ = bLEModel.SendData(data, ref errorMsg, serviceName, sendCharacteristicsName);
                if (!succ)
                {
                    return false;
                }
                CurrentSendCharacteristic = sendCharacteristicsName;
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }


       
  
        /// <summary>
        /// Null before Connect and after DisConnect. Every send path dereferences it, so sending on
        /// a client that never connected fails and returns null.
        /// </summary>
        private BLEModel bLEModel = null;
    }
}
