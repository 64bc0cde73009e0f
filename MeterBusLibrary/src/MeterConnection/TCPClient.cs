/*
 * Talks to an instrument over one TCP socket. Connect starts an asynchronous connect and waits up
 * to a timeout; SendData writes a request and then performs a single blocking read bounded by
 * ReceiveTimeout, and ReadData does that read alone. Every method catches its own exceptions, so
 * calling one before Connect reports failure rather than throwing.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace MeterConnection
{
    public class TCPClient : IMeterConnection
    {
        Socket socket;
        public bool isConnected => socket == null ? false : socket.Connected;

        public bool DisConnect(ref string errorMsg)
        {
            try
            {
                // Shutdown before Close ends both directions in an orderly way. A null socket
                // throws here, and the catch turns that into false with the message.
                socket.Shutdown(SocketShutdown.Both);
                Thread.Sleep(10);
                socket.Close();
                return true;
            }
            catch (Exception ex)
            {
                // A socket that never connected or was reset makes Shutdown throw; it is still
                // closed.
                socket?.Close();
                errorMsg = ex.Message;
                return false;
            }
        }

        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 502;
        public TCPClient(string ip, int port = 502)
        {
            IP = ip;
            Port = port;
        }
        public bool Connect(ref string errorMsg, int timeOut = 500)
        {
            try
            {
                // A socket from an earlier Connect is closed before it is replaced.
                socket?.Close();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                var t = socket.BeginConnect(IP, Port, null, null);
                // WaitOne returns after timeOut ms or as soon as the attempt completes; an
                // attempt still pending at that point is closed and reported as ConnectError, and a
                // refused one throws in EndConnect and is reported by the catch.
                t.AsyncWaitHandle.WaitOne(timeOut, true);
                if (!t.IsCompleted)
                {
                    socket.Close();
                    errorMsg = "ConnectError";
                    return false;
                }
                socket.EndConnect(t);
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        public byte[] SendData(byte[] sendbuff, ref string errorMsg, int timeOut = 500)
        {
            try
            {
                if (sendbuff == null || sendbuff.Length == 0)
                {
                    errorMsg = "buffNull";
                    return null;
                }
                if (!socket.Connected)
                {
                    errorMsg = "ConnectError";
                    return null;
                }
                socket.Send(sendbuff);
                // The read blocks for at most timeOut ms; when that expires, Receive throws
                // SocketException, and the catch logs it and returns null.
                socket.ReceiveTimeout = timeOut;
                byte[] rev = new byte[3145728];
                // A single Receive returns what has arrived so far, up to the buffer size, and
                // returns 0 when the peer has closed, which yields an empty array.
                int len = socket.Receive(rev);
                var Ret = new byte[len];
                Array.Copy(rev, Ret, len);
                return Ret;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                SYS_Tools.DH_Tools.Log(ex.Message);
                return null;
            }
        }

        public bool SendDataNoWait(byte[] sendBuf, ref string errorMsg)
        {
            try
            {
                if (sendBuf == null || sendBuf.Length == 0)
                {
                    errorMsg = "buffNull";
                    return false;
                }
                if (!socket.Connected)
                {
                    errorMsg = "ConnectError";
                    return false;
                }
                socket.Send(sendBuf);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the message is only written to the console, and errorMsg stays
                // unchanged.
                SYS_Tools.DH_Tools.ConsoleControl.CCLog(ex.Message, false, SYS_Tools.DH_Tools.ConsoleType.Info);
                return false;
            }
        }
        public byte[] ReadData(ref string errorMsg, int Timeout = 1000)
        {
            try
            {
                // Performs the same single bounded read as SendData, returning null on timeout
                // without setting errorMsg.
                socket.ReceiveTimeout = Timeout;
                byte[] rev = new byte[3145728];
                int len = socket.Receive(rev);
                var Ret = new byte[len];
                Array.Copy(rev, Ret, len);
                return Ret;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
