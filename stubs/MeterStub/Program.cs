/*
 * Stand-in for a Modbus energy meter reached over a serial line, TCP and UDP (the device is not
 * here). Every request is answered by ModbusMeter:
 * - serial: the pty whose path is the first argument (start.sh makes a socat pty pair and links its
 *   far end as METER_SERIAL_LINK); an RTU request ends when the buffered bytes form a request the
 *   meter answers, and unanswered bytes are dropped after a short gap; a reply goes out a byte at a
 *   time, about a millisecond apart, as a 9600-baud UART sends it;
 * - TCP on 127.0.0.1:METER_TCP_PORT (default 1502): Modbus TCP frames (six-byte header, no CRC);
 * - UDP on 127.0.0.1:METER_UDP_PORT (default 1503): one RTU frame per datagram, the reply goes
 *   back to the sender's endpoint.
 * Prints READY once all three listen; runs until killed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MeterStub
{
    internal static class Program
    {
        private const int FrameGap = 20;

        private static int Main(string[] args)
        {
            int tcpPort = int.Parse(Environment.GetEnvironmentVariable("METER_TCP_PORT") ?? "1502");
            int udpPort = int.Parse(Environment.GetEnvironmentVariable("METER_UDP_PORT") ?? "1503");

            TcpListener listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Start();
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            SerialPort port = null;
            if (args.Length > 0)
            {
                port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
                port.Open();
                Start(() => ServeSerial(port));
            }
            Start(() => ServeTcp(listener));
            Start(() => ServeUdp(udp));
            Console.WriteLine("READY serial=" + (args.Length > 0 ? args[0] : "-") + " tcp=127.0.0.1:" + tcpPort + " udp=127.0.0.1:" + udpPort
                + " address=" + ModbusMeter.Address);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Start(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }

        private static void ServeSerial(SerialPort port)
        {
            List<byte> buffer = new List<byte>();
            DateTime last = DateTime.Now;
            while (true)
            {
                try
                {
                    int count = port.BytesToRead;
                    if (count == 0)
                    {
                        if (buffer.Count > 0 && (DateTime.Now - last).TotalMilliseconds > FrameGap)
                        {
                            Console.WriteLine("serial: dropped " + BitConverter.ToString(buffer.ToArray()));
                            buffer.Clear();
                        }
                        Thread.Sleep(2);
                        continue;
                    }
                    byte[] chunk = new byte[count];
                    count = port.Read(chunk, 0, count);
                    for (int i = 0; i < count; i++) buffer.Add(chunk[i]);
                    last = DateTime.Now;
                    byte[] reply = ModbusMeter.AnswerRtu(buffer.ToArray());
                    if (reply != null)
                    {
                        buffer.Clear();
                        for (int i = 0; i < reply.Length; i++)
                        {
                            port.Write(reply, i, 1);
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("serial: " + ex.Message);
                    Thread.Sleep(100);
                }
            }
        }

        private static void ServeTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(() => ServeTcpClient(client));
            }
        }

        private static void ServeTcpClient(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    List<byte> buffer = new List<byte>();
                    byte[] chunk = new byte[1024];
                    int count;
                    while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        for (int i = 0; i < count; i++) buffer.Add(chunk[i]);
                        // The header's length field counts the bytes after it.
                        while (buffer.Count >= 6 && buffer.Count >= 6 + (buffer[4] << 8 | buffer[5]))
                        {
                            int length = 6 + (buffer[4] << 8 | buffer[5]);
                            byte[] frame = buffer.GetRange(0, length).ToArray();
                            buffer.RemoveRange(0, length);
                            byte[] reply = ModbusMeter.AnswerTcp(frame);
                            if (reply != null) stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("tcp: " + ex.Message);
            }
        }

        private static void ServeUdp(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] frame = udp.Receive(ref sender);
                    byte[] reply = ModbusMeter.AnswerRtu(frame);
                    if (reply != null) udp.Send(reply, reply.Length, sender);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("udp: " + ex.Message);
                }
            }
        }
    }
}
