/*
 * Sends datagrams to one fixed instrument endpoint from a socket bound to a chosen local IPv4
 * address, with broadcast allowed. Connect binds the socket and starts a thread-pool task that
 * receives datagrams in a loop and stores the newest one in revOne under a lock. ReadData polls
 * and empties that slot, and SendData combines a send with that poll. DisConnect clears the loop
 * flag and disposes the socket, and isConnected reports whether Connect bound a socket that has
 * not been disposed since.
 */
using SYS_Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeterConnection
{
    public class UDPClient : IMeterConnection
    {
        /// <summary>
        /// Collects the IPv4 unicast addresses of interfaces that are up and support multicast, as
        /// candidates for the localIP passed to the constructor. IPv6 addresses are skipped, and
        /// any failure yields an empty list with errorMsg set.
        /// </summary>
        public static List<IPAddress> GetAllLocalIPList(ref string errorMsg)
        {
            try
            {
                List<IPAddress> localIPs = new List<IPAddress>();
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    if (networkInterface.SupportsMulticast && networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        IPInterfaceProperties properties = networkInterface.GetIPProperties();
                        UnicastIPAddressInformationCollection unicastAddresses = properties.UnicastAddresses;

                        foreach (UnicastIPAddressInformation unicastAddress in unicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                        {
                            localIPs.Add(unicastAddress.Address);
                        }
                    }
                }

                return localIPs;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return new List<IPAddress>();
            }
        }

        UdpClient udpClient = new UdpClient();
        bool Binded = false;
        bool listen = false;

        #region 成员变量
        byte[] revOne { get; set; } = new byte[0];
        object revOneLocker = new object();
        /// <summary>
        /// UDP客户端对应的IP地址
        /// </summary>
        private IPAddress IP { get; set; } = new IPAddress(0);
        private IPAddress LocalIP { get; set; } = new IPAddress(0);
        /// <summary>
        /// UDP客户端对应的端口号
        /// </summary>
        private int Port { get; set; } = 0;
        /// <summary>
        /// 有参构造函数
        /// </summary>
        /// <param name="serverIP">服务器IP地址</param>
        /// <param name="serverPort">服务器端口号</param>
        public UDPClient(IPAddress serverIP, Int32 serverPort, IPAddress localIP)
        {
            IP = serverIP;
            Port = serverPort;
            LocalIP = localIP;
        }
        #endregion

        public bool isConnected
        {
            get
            {
                if (udpClient == null)
                {
                    return false;
                }
                return Binded;
            }
        }

        public bool Connect(ref string errorMsg, int timeOut = 1000)
        {
            try
            {
                // A new socket is created on every call, and the previous one is disposed so its
                // listener ends. The broadcast option lets Send target a broadcast address, and
                // ExclusiveAddressUse false allows the local address to be shared with other
                // sockets.
                udpClient?.Dispose();
                udpClient = new UdpClient();
                udpClient.Client.SetSocketOption(
                         SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                udpClient.ExclusiveAddressUse = false;
                // Port 0 lets the operating system pick a free local port on LocalIP.
                udpClient.Client.Bind(new IPEndPoint(LocalIP, 0));
                Binded = true;
                listen = true;
                int.TryParse(udpClient.Client.LocalEndPoint.ToString().Split(':')[1], out int port);
                // The receive loop runs on a thread-pool task, so Connect returns without waiting
                // for any data.
                Task.Run(() =>
                {
                    ListenForBroadcastResponses(port);
                });
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        public bool DisConnect(ref string errorMsg)
        {
            try
            {
                // Clearing listen stops the loop at its next check, and disposing and nulling the
                // client makes isConnected and SendDataNoWait report disconnection.
                listen = false;
                Binded = false;
                if (udpClient != null)
                {
                    udpClient.Dispose();
                    udpClient = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        public byte[] SendData(byte[] sendBuff, ref string errorMsg, int timeOut = 1000)
        {
            try
            {
                // A failed send returns null with the errorMsg set by SendDataNoWait; otherwise
                // the result is whatever datagram ReadData finds within timeOut.
                if (!SendDataNoWait(sendBuff, ref errorMsg))
                {
                    return null;
                }
                return ReadData(ref errorMsg, timeOut);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        public bool SendDataNoWait(byte[] data, ref string errorMsg)
        {
            try
            {
                if (udpClient == null)
                {
                    errorMsg = "Disconnected";
                    return false;
                }
                if (data == null || data.Length == 0)
                {
                    errorMsg = "Data Null";
                    return false;
                }
                // Every datagram is addressed to the IP and Port given to the constructor. The
                // slot is emptied first, so no datagram that came before this send is its reply.
                lock (revOneLocker) revOne = new byte[0];
                udpClient.Send(data, data.Length, new IPEndPoint(IP, Port));
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Polls the same way as the serial client but every 2 ms, writing a console log line when
        /// a datagram is taken. It returns null after Timeout ms or on any exception, without
        /// setting errorMsg.
        /// </summary>
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {
            try
            {
                System.DateTime dStart = System.DateTime.Now;
                while (true)
                {
                    if ((System.DateTime.Now - dStart).TotalMilliseconds > Timeout)
                    {
                        break;
                    }
                    lock (revOneLocker)
                    {
                        if (revOne != null && revOne.Length > 0)
                        {
                            DH_Tools.ConsoleControl.CCLog("rev2", false, DH_Tools.ConsoleType.Info);
                            byte[] rev = new byte[revOne.Length];
                            Array.Copy(revOne, rev, revOne.Length);
                            revOne = new byte[0];
                            return rev;
                        }
                    }
                    Thread.Sleep(2);
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        void ListenForBroadcastResponses(int port)
        {
            // Receive overwrites this endpoint with the sender's address each time, so datagrams
            // from any source are accepted.
            IPEndPoint receiverEndPoint = new IPEndPoint(IPAddress.Any, port);
            while (true)
            {
                // The flag is checked only between datagrams, so a loop blocked in Receive ends
                // only when Receive returns or throws a SocketException other than a reset.
                if (listen == false)
                {
                    return;
                }
                try
                {
                    // 接收服务端响应的广播消息
                    byte[] receivedBytes = udpClient.Receive(ref receiverEndPoint);
                    // Each datagram replaces revOne whole, so only the newest unread datagram is
                    // kept.
                    lock (revOneLocker)
                    {
                        revOne = new byte[receivedBytes.ToList().ToArray().Length];
                        Array.Copy(receivedBytes.ToList().ToArray(), revOne, receivedBytes.ToList().ToArray().Length);
                    }
                }
                catch (SocketException ex)
                {
                    // A reset reported for an earlier send to a port with no listener leaves the
                    // socket usable, so the loop goes on.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset) continue;
                    // 当接收数据的 UDP 客户端断开连接时，将抛出 SocketException
                    // 连接已关闭，退出循环
                    return;
                }
            }
        }
    }
}
