/*
 * Stand-in for a Modbus energy meter (the device is not here). It answers read requests
 * (function 03 and 04) from a register table that holds a float reading for each name of the
 * default templates in Modbus.RTU.Analysis, laid out at the templates' start registers; registers
 * it does not hold read 0. Other function codes get exception 01. The serial, TCP and UDP
 * front ends (Program.cs) and the BLE stand-in (stubs/WindowsRuntime) all answer through here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MeterStub
{
    public static class ModbusMeter
    {
        /// <summary>The meter's Modbus address (setting METER_ADDRESS, default 1).</summary>
        public static byte Address = byte.Parse(Environment.GetEnvironmentVariable("METER_ADDRESS") ?? "1");

        /// <summary>The readings, by the names of the default templates.</summary>
        public static readonly Dictionary<string, float> Readings = new Dictionary<string, float>();

        private static readonly Dictionary<int, ushort> Registers = new Dictionary<int, ushort>();

        static ModbusMeter()
        {
            // The start register and read format of each default template; every name is one float
            // (two registers, high word first).
            var layout = new (int start, string names)[]
            {
                (0x0000, "U1,U2,U3,I1,I2,I3,P1,P2,P3,S1,S2,S3,Q1,Q2,Q3,PF1,PF2,PF3,Ang1,Ang2,Ang3,UAve,,IAve,ISum,,PT,,ST,,QT,PFT,,AngT,,Fn"),
                (0x00C8, "U1,U2,U3"),
                (0x0048, "ImportkWh,ExportkWh,ImportkVArh,ExportkVArh,kVAh,Ah"),
                (0x0156, "Totalkwh,Totalkvarh,L1ImportkWh,L2ImportkWh,L3ImportkWh,L1ExportkWh,L2ExportkWh,L3ExportkWh,L1TotalkWh,L2TotalkWh,L3TotalkWh,L1ImportkVArh,L2ImportkVArh,L3ImportkVArh,L1ExportkVArh,L2ExportkVArh,L3ExportkVArh,L1TotalkVArh,L2TotalkVArh,L3TotalkVArh"),
                (0x0054, "TotalPowerDemand,MaxPowerDemand,ImportPowerDemand,ImportMaxPowerDemand,ExportPowerDemand,ExportMaxPowerDemand"),
                (0x0102, "L1CurrentDema,L2CurrentDema,L3CurrentDema,L1CurrentMaxDema,L2CurrentMaxDema,L3CurrentMaxDema"),
            };
            const string values = "U1=230.1,U2=230.2,U3=230.3,I1=5.1,I2=5.2,I3=5.3,P1=1150.5,P2=1160.5,P3=1170.5,S1=1173.5,S2=1197.0,S3=1220.5,"
                + "Q1=120.1,Q2=120.2,Q3=120.3,PF1=0.98,PF2=0.97,PF3=0.96,Ang1=11.5,Ang2=12.5,Ang3=13.5,UAve=230.2,IAve=5.2,ISum=15.6,"
                + "PT=3481.5,ST=3591,QT=360.6,PFT=0.97,AngT=12.5,Fn=50,ImportkWh=1234.5,ExportkWh=12.5,ImportkVArh=345.5,ExportkVArh=3.5,"
                + "kVAh=1300.5,Ah=5600.5,Totalkwh=1247,Totalkvarh=349,L1ImportkWh=411.5,L2ImportkWh=411.5,L3ImportkWh=411.5,"
                + "L1ExportkWh=4.5,L2ExportkWh=4,L3ExportkWh=4,L1TotalkWh=416,L2TotalkWh=415.5,L3TotalkWh=415.5,L1ImportkVArh=115.5,"
                + "L2ImportkVArh=115,L3ImportkVArh=115,L1ExportkVArh=1.5,L2ExportkVArh=1,L3ExportkVArh=1,L1TotalkVArh=117,"
                + "L2TotalkVArh=116,L3TotalkVArh=116,TotalPowerDemand=3400.5,MaxPowerDemand=4100.5,ImportPowerDemand=3390.5,"
                + "ImportMaxPowerDemand=4090.5,ExportPowerDemand=10,ExportMaxPowerDemand=25.5,L1CurrentDema=5,L2CurrentDema=5.1,"
                + "L3CurrentDema=5.2,L1CurrentMaxDema=7,L2CurrentMaxDema=7.1,L3CurrentMaxDema=7.2";
            foreach (string pair in values.Split(','))
            {
                string[] kv = pair.Split('=');
                Readings[kv[0]] = float.Parse(kv[1], CultureInfo.InvariantCulture);
            }
            foreach (var (start, names) in layout)
            {
                string[] list = names.Split(',');
                for (int i = 0; i < list.Length; i++)
                {
                    if (!Readings.TryGetValue(list[i], out float value)) continue;
                    byte[] b = BitConverter.GetBytes(value);
                    Registers[start + 2 * i] = (ushort)(b[3] << 8 | b[2]);
                    Registers[start + 2 * i + 1] = (ushort)(b[1] << 8 | b[0]);
                }
            }
        }

        /// <summary>
        /// Answers one PDU with its address in front (address, function, data; no CRC, no header).
        /// Gives null when the request is for another address or too short.
        /// </summary>
        public static byte[] AnswerPdu(byte[] request)
        {
            if (request == null || request.Length < 2 || request[0] != Address) return null;
            byte function = request[1];
            if ((function != 0x03 && function != 0x04) || request.Length < 6)
                return new byte[] { Address, (byte)(function | 0x80), 0x01 };
            int start = request[2] << 8 | request[3];
            int count = request[4] << 8 | request[5];
            if (count < 1 || count > 125)
                return new byte[] { Address, (byte)(function | 0x80), 0x03 };
            byte[] reply = new byte[3 + 2 * count];
            reply[0] = Address;
            reply[1] = function;
            reply[2] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                Registers.TryGetValue(start + i, out ushort word);
                reply[3 + 2 * i] = (byte)(word >> 8);
                reply[4 + 2 * i] = (byte)word;
            }
            return reply;
        }

        /// <summary>An RTU request with its CRC in, the RTU reply with its CRC out; null when none is due.</summary>
        public static byte[] AnswerRtu(byte[] frame)
        {
            if (frame == null || frame.Length < 4) return null;
            ushort crc = Crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8)) return null;
            byte[] pdu = new byte[frame.Length - 2];
            Array.Copy(frame, pdu, pdu.Length);
            return AddCrc(AnswerPdu(pdu));
        }

        /// <summary>A Modbus TCP request (six-byte header, unit id, PDU) in, the TCP reply out.</summary>
        public static byte[] AnswerTcp(byte[] frame)
        {
            if (frame == null || frame.Length < 8) return null;
            byte[] pdu = new byte[frame.Length - 6];
            Array.Copy(frame, 6, pdu, 0, pdu.Length);
            byte[] answer = AnswerPdu(pdu);
            if (answer == null) return null;
            byte[] reply = new byte[6 + answer.Length];
            Array.Copy(frame, reply, 4);
            reply[4] = (byte)(answer.Length >> 8);
            reply[5] = (byte)answer.Length;
            Array.Copy(answer, 0, reply, 6, answer.Length);
            return reply;
        }

        private static byte[] AddCrc(byte[] data)
        {
            if (data == null) return null;
            ushort crc = Crc16(data, data.Length);
            byte[] res = new byte[data.Length + 2];
            Array.Copy(data, res, data.Length);
            res[data.Length] = (byte)crc;
            res[data.Length + 1] = (byte)(crc >> 8);
            return res;
        }

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
