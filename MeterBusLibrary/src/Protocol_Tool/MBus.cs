/*
 * Turns caller choices into complete M-Bus frames and turns received frames back into named
 * readings. Every builder method assembles a small payload of command byte, meter address,
 * optional sub-command and data, then hands it to SendCommandBuild, which picks a one-byte, short
 * or long frame by payload length and appends the checksum. On the receive side ReadDataCleaning
 * checks framing and checksum and strips the envelope, while AnalysisDataDetail parses a
 * variable-data reply through MeterBusLibrary, matches each item's MBusDataModel key string
 * against a fixed table and returns the values the caller asked for. Public methods do not let
 * exceptions escape: they write a message into the ref errorMsg and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeterBusLibrary;
using static Protocol_Tool.MBus;

namespace Protocol_Tool
{
    public class MBus
    {
        #region Structure

        /// <summary>
        /// Describes one decoded reading by its classification fields plus the value.
        /// AnalysisDataDetail reads the NormalizedValue of each parsed item as this type and
        /// matches its ToString output against literal keys, so each property here contributes one
        /// underscore-separated segment to that key.
        /// </summary>
        public class MBusDataModel
        {
            /// <summary>
            /// Tariff defaults to T1, so a model whose tariff is never assigned yields a key ending
            /// in _T1 and can only match the T1 cases of the lookup, never the _None ones.
            /// </summary>
            public Tariff Tariff { get; set; } = Tariff.T1;
            public ValueType ValueType { get; set; } = ValueType.Current;

            public Demand Demand { get; set; } = Demand.Normal;
            public UnitType Unit { get; set; } = UnitType.None;
            public Phase Phase { get; set; } = Phase.Total;
            public Direction Direction { get; set; } = Direction.Import;
            public Resettable Resettable { get; set; } = Resettable.UnResettable;

            public ValueItem item { get; set; } = ValueItem.Voltage;

            public decimal Value { get; set; } = decimal.MinValue;

            public string FormatedValue { get; set; } = "";

            /// <summary>
            /// Joins the enum names in the fixed order ValueType, Resettable, Phase, Direction,
            /// Demand, item, Unit, Tariff, for example
            /// Current_UnResettable_L1_Import_Normal_Voltage_V_None. The switch in
            /// AnalysisDataDetail compares against these exact strings, so changing this order, the
            /// separator or any enum member name stops those readings from being recognised. The
            /// joined text is used as a format string; no enum name contains braces, so
            /// string.Format returns it unchanged.
            /// </summary>
            public override string ToString()
            {
                return string.Format(ValueType.ToString() + "_" +
                    $"{Resettable}_" +
                    $"{Phase}_" +
                    $"{Direction}_" +
                    $"{Demand}_" +
                    $"{item}_" +
                    $"{Unit}_" +
                    $"{Tariff}");
            }
        }
        #endregion

        #region 构建指令 Building instructions
        /// <summary>
        /// Wraps a raw payload into the frame to transmit and is the single exit point of every
        /// builder below. A null payload sets bufError and an empty or over-255-byte one sets
        /// bufLengthError; in both cases, and on any exception, the result is null and errorMsg
        /// holds the reason, so callers must test for null before sending anything.
        /// </summary>
        public static byte[] SendCommandBuild(byte[] buffer, ref string errorMsg)
        {
            try
            {
                if (buffer == null)
                {
                    errorMsg = "bufError";
                    return null;
                }
                if (buffer.Length == 0 || buffer.Length > 255)
                {
                    errorMsg = "bufLengthError";
                    return null;
                }
                // The payload length alone picks the frame shape: one byte is sent bare, exactly
                // two bytes (command and address) become a short frame, and three to 255 bytes
                // become a long frame.
                switch (buffer.Length)
                {
                    case 1: return buffer;
                    case 2: return WriteShort(buffer);
                    default: return WriteLong(buffer);
                }
            }
            catch (Exception error)
            {
                errorMsg = error.Message;
                return null;
            }
        }
        /// <summary>
        /// Builds a long frame: start byte, the payload length written twice, the start byte again,
        /// the payload, its checksum and the stop byte, giving payload length plus 6 bytes. For
        /// payload 53 01 A3 01 the result is 68 04 04 68 53 01 A3 01 F8 16, where F8 is 0x53 + 0x01
        /// + 0xA3 + 0x01. ReadDataCleaning checks the same layout on replies, including that both
        /// length bytes agree.
        /// </summary>
        private static byte[] WriteLong(byte[] buf)
        {
            List<byte> writeframe = new List<byte>();
            writeframe.Add((byte)ResponseCodes.LONG_FRAME);
            writeframe.Add((byte)buf.Length);
            writeframe.Add((byte)buf.Length);
            writeframe.Add((byte)ResponseCodes.LONG_FRAME);
            writeframe.AddRange(buf);
            writeframe.Add(CheckSum(buf, 0, buf.Length));
            writeframe.Add((byte)ResponseCodes.FRAME_END);

            return writeframe.ToArray();
        }

        /// <summary>
        /// Builds a short frame: lead byte, the two payload bytes, their checksum and the stop
        /// byte, always 5 bytes. For ReadOutClass2 with address 5 the payload 7B 05 gives 10 7B 05
        /// 80 16, since 0x7B + 0x05 = 0x80.
        /// </summary>
        private static byte[] WriteShort(byte[] buf)
        {
            List<byte> writeframe = new List<byte>();
            writeframe.Add((byte)ResponseCodes.SHORT_FRAME_START);
            writeframe.AddRange(buf);
            writeframe.Add(CheckSum(buf, 0, buf.Length));
            writeframe.Add((byte)ResponseCodes.FRAME_END);

            return writeframe.ToArray();
        }
        /// <summary>
        /// Adds the selected bytes as integers and keeps only the low 8 bits through the byte cast,
        /// so 0x80 + 0x90 = 0x110 yields 0x10. Offset and length let ReadDataCleaning checksum just
        /// the part of a received frame between header and checksum byte; the builders pass the
        /// whole payload.
        /// </summary>
        private static byte CheckSum(byte[] buf, int offset, int length)
        {
            return (byte)buf.Skip(offset)
               .Take(length)
               .Sum(b => b);
        }

        /// <summary>
        /// Builds request frames that ask a meter for data. ReadOutClass2 sends only a command byte
        /// and the address, so SendCommandBuild emits a 5-byte short frame.
        /// </summary>
        public class ReadCommandBuilder
        {
            /// <summary>
            /// The address byte is passed through unchanged; any value from 0 to 255 is accepted
            /// and no range is checked here.
            /// </summary>
            public static byte[] ReadOutClass2(byte Address, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x7B;
                    byte[] buffer = new byte[] { commond_0, Address };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds frames that change meter settings. Apart from InitializationSlave, every method
        /// starts its payload with command byte 0x53 and the target address; most then add one
        /// sub-command byte and a data field, and all hand the payload to SendCommandBuild. Inputs
        /// that need checking, such as lookup strings and BCD fields, are validated before a frame
        /// is built, and a failed check returns null with a message.
        /// </summary>
        public class SetCommandBuilder
        {
            /// <summary>
            /// Maps the baud rate text the user picks to the byte sent on the wire. Keys are exact
            /// strings, so "9600" matches but "9600 " does not and SetBaudrate rejects it.
            /// </summary>
            private readonly static Dictionary<string, byte> Baudrate_V = new Dictionary<string, byte>() { { "300", 0xB8 }, { "600", 0xB9 }, { "1200", 0xBA }, { "2400", 0xBB }, { "4800", 0xBC }, { "9600", 0xBD } };
            /// <summary>
            /// Maps the pulse width text to its index byte 0, 1 or 2; only these three strings are
            /// accepted by SetPulseWidthOfPluse1.
            /// </summary>
            private readonly static Dictionary<string, byte> PulseWidth_V = new Dictionary<string, byte>() { { "60", 0 }, { "100", 1 }, { "200", 2 } };

            public enum ConstantOfPulse1 : byte
            {
                value_0_0025 = 0,
                value_0_01,
                value_0_1,
                value_1,
                value_10,
                value_100,
                value_1000,
                value_0_001 = 0
            }

            /// <summary>
            /// Each member's byte is a three-bit mask in which bit 0 marks L1 reversed, bit 1 L2
            /// reversed and bit 2 L3 reversed. For example L1RevL2FrdL3Rev = 1 + 4 = 5, and all
            /// three reversed is 7.
            /// </summary>
            public enum CurrentDirectionCorrection : byte
            {
                L1FrdL2FrdL3Frd = 0,
                L1RevL2FrdL3Frd = 1,
                L1FrdL2RevL3Frd = 2,
                L1RevL2RevL3Frd = 3,
                L1FrdL2FrdL3Rev = 4,
                L1RevL2FrdL3Rev = 5,
                L1FrdL2RevL3Rev = 6,
                L1RevL2RevL3Rev = 7,
            }

            public enum MeasurementModeData : byte
            {
                Import = 0x01,
                ImportAddExport = 0x02,
                ImportMinusExport = 0x03,
                Export = 0x04
            }

            /// <summary>
            /// Members are sent as their raw byte; values 3 and 7 have no member, so only the six
            /// listed codes can be produced through this enum.
            /// </summary>
            public enum OutputModeOfPulse1 : byte
            {
                ImportActiveEnergy = 0x01,
                ImportAddExportActiveEnergy = 0x02,
                ExportActiveEnergy = 0x04,
                ImportReactiveEnergy = 0x05,
                ImportAddExportReactiveEnergy = 0x06,
                ExportReactiveEnergy = 0x08,
            }

            public enum ParityBitAndStopBit : byte
            {
                NoneAnd1StopBit = 0,
                EvenAnd1StopBit,
                OddAnd1StopBit,
                NoneAnd2StopBit,
            }

            /// <summary>
            /// Values 0 to 6 count up from Energy; SystemVersion is set explicitly to 0x55 instead
            /// of following on. SelectReadoutClass2Information sends the chosen byte unchanged.
            /// </summary>
            public enum ReadoutInformation : byte
            {
                Energy = 0,
                Electrical,
                ElectricalTHD,
                ElectricalANGLE,
                MaximumDamand,
                MaximumOrMinimum,
                Setup,
                SystemVersion = 0x55,
            }

            public enum ResettableEnergyData : byte
            {
                ResettableEnergy = 0,
                Demand = 0x01,
                MaxAndMin = 0x02,
            }

            /// <summary>
            /// Numbering starts at 1, so the bytes sent by SetSystemType run from 1 for ST_1P2W to
            /// 8 for ST_3P4WPV; no member maps to 0.
            /// </summary>
            public enum SystemType : byte
            {
                ST_1P2W = 1,
                ST_3P3W2ct,
                ST_3P4W,
                ST_1P3W,
                ST_3P3WBalance,
                ST_3P4WBalance,
                ST_3P3W3ct,
                ST_3P4WPV,
            }

            /// <summary>
            /// Sends a two-byte payload of its own command byte and the address, so the result is a
            /// 5-byte short frame; unlike the settings below it does not use 0x53.
            /// </summary>
            public static byte[] InitializationSlave(byte Address, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x40;
                    byte[] buffer = new byte[] { commond_0, Address };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Produces a three-byte payload of 0x53, address and baud code with no sub-command
            /// byte, so it goes out as a 9-byte long frame. An unknown baud string returns null
            /// before any frame is built.
            /// </summary>
            public static byte[] SetBaudrate(byte Address, string Baudrate, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    if (!Baudrate_V.TryGetValue(Baudrate, out byte Data0))
                    {
                        errorMsg = "this baud rate is not supported";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, Data0 };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Places the fixed bytes 0x51 0x01 0x7A before SetAddress, giving a six-byte payload
            /// and a 12-byte long frame. Address sits in the header position used by every builder;
            /// SetAddress is appended as the last payload byte.
            /// </summary>
            public static byte[] SetPrimaryAddress(byte Address, byte SetAddress, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte Data0 = 0x51;
                    const byte Data1 = 0x01;
                    const byte Data2 = 0x7A;
                    byte[] buffer = new byte[] { commond_0, Address, Data0, Data1, Data2, SetAddress };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Converts the identification text with MeterBusLibrary's BCD helper and accepts only
            /// a result of exactly four bytes, which follow the fixed bytes 0x51 0x04 0x79. A null
            /// or differently sized result returns null with IdentificationNo Error; the four bytes
            /// are copied in the order the helper returns them.
            /// </summary>
            public static byte[] SetCompleteIdentification(byte Address, string IdentificationNo, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte Data0 = 0x51;
                    const byte Data1 = 0x04;
                    const byte Data2 = 0x79;
                    byte[] Data3_6 = MeterBusLibrary.Helpers.BCD.StringToBCD(IdentificationNo);
                    if (Data3_6 == null || Data3_6.Length != 4)
                    {
                        errorMsg = "IdentificationNo Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, Data0, Data1, Data2, Data3_6[0], Data3_6[1], Data3_6[2], Data3_6[3] };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Same pattern with a two-byte BCD field after 0x51 0xA0; a password whose conversion
            /// is not exactly two bytes is rejected with Password Error.
            /// </summary>
            public static byte[] SetNewPassword(byte Address, string Password, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte Data0 = 0x51;
                    const byte Data1 = 0xA0;

                    byte[] Data2_3 = MeterBusLibrary.Helpers.BCD.StringToBCD(Password);
                    if (Data2_3 == null || Data2_3.Length != 2)
                    {
                        errorMsg = "Password Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, Data0, Data1, Data2_3[0], Data2_3[1] };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sub-command 0xA1 is followed by the enum byte, so ResettableEnergy, Demand and
            /// MaxAndMin send 0, 1 and 2.
            /// </summary>
            public static byte[] ResetResettableEnergyData(byte Address, ResettableEnergyData ResetType, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte Data0 = 0xA1;
                    byte[] buffer = new byte[] { commond_0, Address, Data0, (byte)ResetType };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Builds the timing frame from four BCD fields: one byte each for the demand interval
            /// and slide time and two bytes each for display and LED time, giving 0x53, address,
            /// 0xA2 plus six data bytes, nine bytes in all. Each field is converted before
            /// validation, so the length checks below run on the converted arrays and the first
            /// failing one sets its own message.
            /// </summary>
            public static byte[] SetTime(byte Address, int DemandInterval, int SlideTime, int DisplayTime, int LEDTime, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA2;
                    // The interval is formatted as a whole number and left-padded to two digits,
                    // so 5 becomes "05" and must convert to exactly one BCD byte; SlideTime is
                    // converted without padding.
                    byte[] commond_4 = MeterBusLibrary.Helpers.BCD.StringToBCD(DemandInterval.ToString("0.").PadLeft(2, '0'));
                    byte[] commond_5 = MeterBusLibrary.Helpers.BCD.StringToBCD(SlideTime.ToString());
                    // DisplayTime and LEDTime are each copied into a fixed two-byte array: the
                    // first converted byte goes to index 0 and a second one, when the conversion
                    // returns more than one byte, to index 1; unfilled positions stay zero.
                    byte[] commond_6_7 = new byte[2];
                    byte[] commond_8_9 = new byte[2];
                    commond_6_7[0] = (MeterBusLibrary.Helpers.BCD.StringToBCD(DisplayTime.ToString()))[0];
                    commond_8_9[0] = (MeterBusLibrary.Helpers.BCD.StringToBCD(LEDTime.ToString()))[0];
                    if ((MeterBusLibrary.Helpers.BCD.StringToBCD(DisplayTime.ToString())).Length > 1)
                    {
                        commond_6_7[1] = (MeterBusLibrary.Helpers.BCD.StringToBCD(DisplayTime.ToString()))[1];
                    }
                    if ((MeterBusLibrary.Helpers.BCD.StringToBCD(LEDTime.ToString())).Length > 1)
                    {
                        commond_8_9[1] = (MeterBusLibrary.Helpers.BCD.StringToBCD(LEDTime.ToString()))[1];
                    }
                    // Reversing swaps the two bytes before sending. A one-byte conversion result b
                    // becomes 00 b, and a two-byte result b0 b1 goes out as b1 b0.
                    Array.Reverse(commond_6_7);
                    Array.Reverse(commond_8_9);
                    if (commond_4 == null || commond_4.Length != 1)
                    {
                        errorMsg = "DemandInterval Error";
                        return null;
                    }
                    if (commond_5 == null || commond_5.Length != 1)
                    {
                        errorMsg = "SlideTime Error";
                        return null;
                    }
                    if (commond_6_7 == null || commond_6_7.Length != 2)
                    {
                        errorMsg = "DisplayTime Error";
                        return null;
                    }
                    if (commond_8_9 == null || commond_8_9.Length != 2)
                    {
                        errorMsg = "LEDTime Error";
                        return null;
                    }
                    // The header and the converted fields are joined with AddBytes in the order
                    // interval, slide time, display time, LED time, so reordering these calls
                    // changes the byte positions in the frame.
                    byte[] buffer = new byte[] { commond_0, Address, commond_3 };
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_4);
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_5);
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_6_7);
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_8_9);
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Four-byte payload of 0x53, address, 0xA3 and the mode byte 1 to 4 from
            /// MeasurementModeData, sent as a 10-byte long frame.
            /// </summary>
            public static byte[] SetMeasurementMode(byte Address, MeasurementModeData MeasurementModeType, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA3;

                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)MeasurementModeType };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Same four-byte pattern with sub-command 0xA4 and the OutputModeOfPulse1 byte.
            /// </summary>
            public static byte[] SetOutputModeOfPulse1(byte Address, OutputModeOfPulse1 _OutputModeOfPulse1, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA4;
                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_OutputModeOfPulse1 };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sub-command 0xA5 carries the ConstantOfPulse1 index byte.
            /// </summary>
            public static byte[] SetConstantOfPulse1(byte Address, ConstantOfPulse1 _ConstantOfPulse1, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA5;
                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_ConstantOfPulse1 };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sub-command 0xA6 carries the ParityBitAndStopBit byte 0 to 3.
            /// </summary>
            public static byte[] SetParityBitAndStopBit(byte Address, ParityBitAndStopBit _ParityBitAndStopBit, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA6;
                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_ParityBitAndStopBit };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Spaces are stripped and the text is left-padded to four digits, so "50" becomes
            /// "0050" and must convert to exactly two BCD bytes. Text longer than four digits is
            /// not shortened and is rejected with CT1 Value Error unless it converts to exactly two
            /// bytes; a null CT1 throws in Replace and ends in the catch.
            /// </summary>
            public static byte[] SetCT1(byte Address, string CT1, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA7;

                    CT1 = CT1.Replace(" ", "").PadLeft(4, '0');
                    byte[] commond_4_5 = MeterBusLibrary.Helpers.BCD.StringToBCD(CT1);
                    if (commond_4_5 == null || commond_4_5.Length != 2)
                    {
                        errorMsg = "CT1 Value Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, commond_3 };
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_4_5);
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }
            /// <summary>
            /// Same as SetCT1 with a two-digit field: "5" is padded to "05" and must convert to a
            /// single BCD byte after sub-command 0xA8.
            /// </summary>
            public static byte[] SetCT2(byte Address, string CT2, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA8;

                    CT2 = CT2.Replace(" ", "").PadLeft(2, '0');
                    byte[] commond_4 = MeterBusLibrary.Helpers.BCD.StringToBCD(CT2);
                    if (commond_4 == null || commond_4.Length != 1)
                    {
                        errorMsg = "CT2 Value Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, commond_3 };
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_4);
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }
            /// <summary>
            /// PT1 is padded to six digits, "400" becoming "000400", and must convert to three BCD
            /// bytes after sub-command 0xA9.
            /// </summary>
            public static byte[] SetPT1(byte Address, string PT1, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xA9;

                    PT1 = PT1.Replace(" ", "").PadLeft(6, '0');
                    byte[] commond_4_6 = MeterBusLibrary.Helpers.BCD.StringToBCD(PT1);
                    if (commond_4_6 == null || commond_4_6.Length != 3)
                    {
                        errorMsg = "PT1 Value Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, commond_3 };
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_4_6);
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }
            /// <summary>
            /// PT2 uses the same four-digit, two-byte field as CT1, with sub-command 0xAA.
            /// </summary>
            public static byte[] SetPT2(byte Address, string PT2, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xAA;

                    PT2 = PT2.Replace(" ", "").PadLeft(4, '0');
                    byte[] commond_4_5 = MeterBusLibrary.Helpers.BCD.StringToBCD(PT2);
                    if (commond_4_5 == null || commond_4_5.Length != 2)
                    {
                        errorMsg = "PT2 Value Error";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, commond_3 };
                    buffer = SYS_Tools.DH_Tools.ByteHandling.AddBytes(buffer, commond_4_5);
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sends the CurrentDirectionCorrection mask byte after sub-command 0xAB.
            /// </summary>
            public static byte[] SetCurrentDirectionCorrection(byte Address, CurrentDirectionCorrection _CurrentDirectionCorrection, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xAB;

                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_CurrentDirectionCorrection };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Looks the width text up in PulseWidth_V, so "100" sends index 1 after sub-command
            /// 0xAC; other text returns null with an unsupported message.
            /// </summary>
            public static byte[] SetPulseWidthOfPluse1(byte Address, string PulseWidth, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xAC;

                    if (!PulseWidth_V.TryGetValue(PulseWidth, out byte Data0))
                    {
                        errorMsg = "this pulse width is not supported";
                        return null;
                    }
                    byte[] buffer = new byte[] { commond_0, Address, commond_3, Data0 };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sends the SystemType byte after sub-command 0xAD.
            /// </summary>
            public static byte[] SetSystemType(byte Address, SystemType _SystemType, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xAD;

                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_SystemType };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }

            /// <summary>
            /// Sends the ReadoutInformation byte after sub-command 0xAE, for example 0x55 for
            /// SystemVersion.
            /// </summary>
            public static byte[] SelectReadoutClass2Information(byte Address, ReadoutInformation _ReadoutInformation, ref string errorMsg)
            {
                try
                {
                    const byte commond_0 = 0x53;
                    const byte commond_3 = 0xAE;

                    byte[] buffer = new byte[] { commond_0, Address, commond_3, (byte)_ReadoutInformation };
                    return SendCommandBuild(buffer, ref errorMsg);
                }
                catch (Exception error)
                {
                    errorMsg = error.Message;
                    return null;
                }
            }
        }
        #endregion

        #region 解析数据 analytical data

        /// <summary>
        /// Holds every ValueCanRead member keyed by its name. It is static and therefore shared by
        /// all calls and threads; AnalysisDataDetail fills it on first use.
        /// </summary>
        private static Dictionary<string, ValueCanRead> Name_CanRead = null;
        public class Analysis
        {
            /// <summary>
            /// Guards the one-time fill of Name_CanRead so two threads entering AnalysisDataDetail
            /// together cannot both add the same names, which would throw on the duplicate key.
            /// </summary>
            private static readonly object Name_CanReadLocker = new object();

            /// <summary>
            /// Parses a received frame with MeterBusLibrary and lists every item as
            /// "description|value", using each item's own ToString and Value without any scaling or
            /// name mapping. Only a VariableData reply is accepted; any other parsed type returns
            /// null with Data Error, and parsing exceptions return null with their message.
            /// </summary>
            public static List<string> AnalysisRawData(byte[] dataSpan, ref string errorMsg)
            {
                try
                {
                    var list = new List<string>();
                    Responses.Base baseMessage = ResponseMessage.Parse(dataSpan);
                    if (!(baseMessage is Responses.VariableData))
                    {
                        errorMsg = $"Data Error";
                        return null;
                    }
                    Responses.VariableData response = (Responses.VariableData)baseMessage;
                    foreach (var item in response.Items)
                    {
                        var nameType = item.ToString();
                        list.Add($"{nameType}|{item.Value}");
                    }
                    return list;
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return null;
                }
            }

            /// <summary>
            /// Decodes a variable-data reply into display strings keyed by ValueCanRead names and
            /// returns the ones named in param. Each parsed item is classified by its MBusDataModel
            /// key, scaled or formatted, and stored; missing phase-1 values are then filled from
            /// totals, the requested names are picked out in order and the hardware serial parts
            /// are joined. Any exception, including a duplicate reading, returns null with the
            /// message in errorMsg.
            /// </summary>
            public static Dictionary<string, string> AnalysisDataDetail(byte[] dataSpan, string param, ref string errorMsg)
            {
                try
                {
                    // The null test and the fill both sit inside the lock, so only the first
                    // caller builds the table and later callers find it complete.
                    lock (Name_CanReadLocker)
                    {
                        if (Name_CanRead == null)
                        {
                            Name_CanRead = new Dictionary<string, ValueCanRead>();
                            foreach (ValueCanRead cmd in Enum.GetValues(typeof(ValueCanRead)))
                            {
                                var _name = cmd.ToString();
                                Name_CanRead.Add(_name, cmd);
                            }
                        }
                    }

                    // param is a comma-separated list of ValueCanRead names such as "U1,I1,PT".
                    // Names are not trimmed, so "U1, I1" asks for " I1", which never matches and
                    // comes back with an empty value; a null param throws here and ends in the
                    // catch.
                    List<string> paramList = new List<string>(param.Split(','));
                    Dictionary<string, string> dataDic = new Dictionary<string, string>();

                    #region 分析数据
                    Responses.Base baseMessage = ResponseMessage.Parse(dataSpan);

                    if (!(baseMessage is Responses.VariableData))
                    {
                        errorMsg = $"Data Error";
                        return null;
                    }
                    Responses.VariableData response = (Responses.VariableData)baseMessage;
                    foreach (var item in response.Items)
                    {
                        #region　数据換算　Data Conversion
                        ValueCanRead valueCanRead = ValueCanRead.Nodata;
                        // value is the decoded number and beforeString the MBusDataModel key built
                        // by its ToString; the switch works only on that key, and stringValue
                        // stays empty unless a case produces text.
                        decimal value = item.NormalizedValue.Value;
                        string beforeString = item.NormalizedValue.ToString();
                        string stringValue = "";
                        // Each case maps one exact key to a ValueCanRead name. Keys not listed
                        // leave valueCanRead at Nodata and the item is dropped, so a new reading
                        // type needs its key string added here.
                        switch (beforeString)
                        {
                            // Energy registers arrive in Wh or VArh and are divided by 1000 to
                            // report kWh or kvarh: 123456 becomes 123.456.
                            case @"Current_UnResettable_Total_Total_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.Totalkwh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.ImportkWh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Export_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.ExportkWh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Total_Normal_ActiveEnergy_wh_T1":
                                valueCanRead = ValueCanRead.TotalkwhT1;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Total_Normal_ActiveEnergy_wh_T2":
                                valueCanRead = ValueCanRead.TotalkwhT2;
                                value /= 1000m;
                                break;

                            case @"Current_Resettable_Total_Total_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.ResetTotalkWh;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Import_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.ResetImportkWh;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Export_Normal_ActiveEnergy_wh_None":
                                valueCanRead = ValueCanRead.ResetExportkWh;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Total_Normal_ActiveEnergy_wh_T1":
                                valueCanRead = ValueCanRead.ResetTotalkWhT1;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Total_Normal_ActiveEnergy_wh_T2":
                                valueCanRead = ValueCanRead.ResetTotalkWhT2;
                                value /= 1000m;
                                break;

                            case @"Current_UnResettable_Total_Total_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.Totalkvarh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.ImportkVArh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Export_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.ExportkVArh;
                                value /= 1000m;
                                break;

                            case @"Current_Resettable_Total_Total_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.ResetTotalkVArh;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Import_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.ResetImportkVArh;
                                value /= 1000m;
                                break;
                            case @"Current_Resettable_Total_Export_Normal_ReactiveEnergy_VArh_None":
                                valueCanRead = ValueCanRead.ResetExportkVArh;
                                value /= 1000m;
                                break;

                            // Voltages, currents, powers, power factors, frequency and angles are
                            // passed through without scaling.
                            case @"Current_UnResettable_L1_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U3;
                                break;

                            case @"Current_UnResettable_L1L2_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U12;
                                break;
                            case @"Current_UnResettable_L2L3_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U23;
                                break;
                            case @"Current_UnResettable_L3L1_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.U31;
                                break;

                            case @"Current_UnResettable_L1_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.I1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.I2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.I3;
                                break;
                            case @"Current_UnResettable_N_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.IN;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_ActivePower_W_None":
                                valueCanRead = ValueCanRead.PT;
                                break;
                            case @"Current_UnResettable_L1_Import_Normal_ActivePower_W_None":
                                valueCanRead = ValueCanRead.P1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_ActivePower_W_None":
                                valueCanRead = ValueCanRead.P2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_ActivePower_W_None":
                                valueCanRead = ValueCanRead.P3;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.QT;
                                break;
                            case @"Current_UnResettable_L1_Import_Normal_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.Q1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.Q2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.Q3;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_PowerFactor_None_None":
                                valueCanRead = ValueCanRead.PFT;
                                break;
                            case @"Current_UnResettable_L1_Import_Normal_PowerFactor_None_None":
                                valueCanRead = ValueCanRead.PF1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_PowerFactor_None_None":
                                valueCanRead = ValueCanRead.PF2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_PowerFactor_None_None":
                                valueCanRead = ValueCanRead.PF3;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_Frequency_Hz_None":
                                valueCanRead = ValueCanRead.Fn;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.USum;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.ISum;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.ST;
                                break;
                            case @"Current_UnResettable_L1_Import_Normal_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.S1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.S2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.S3;
                                break;

                            case @"Current_UnResettable_AvgLN_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.UAve;
                                break;
                            case @"Current_UnResettable_AvgLL_Import_Normal_Voltage_V_None":
                                valueCanRead = ValueCanRead.ULAve;
                                break;
                            case @"Current_UnResettable_AvgLN_Import_Normal_Current_A_None":
                                valueCanRead = ValueCanRead.IAve;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_Angle_Degree_None":
                                valueCanRead = ValueCanRead.AngT;
                                break;
                            case @"Current_UnResettable_L1_Import_Normal_Angle_Degree_None":
                                valueCanRead = ValueCanRead.Ang1;
                                break;
                            case @"Current_UnResettable_L2_Import_Normal_Angle_Degree_None":
                                valueCanRead = ValueCanRead.Ang2;
                                break;
                            case @"Current_UnResettable_L3_Import_Normal_Angle_Degree_None":
                                valueCanRead = ValueCanRead.Ang3;
                                break;

                            // VAh is scaled by 1000 like the energy registers, but Ah is left
                            // unscaled.
                            case @"Current_UnResettable_Total_Import_Normal_VAh_VAh_None":
                                valueCanRead = ValueCanRead.kVAh;
                                value /= 1000m;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_Ah_Ah_None":
                                valueCanRead = ValueCanRead.Ah;
                                break;

                            case @"Max_UnResettable_Total_Import_Demand_ActivePower_W_None":
                                valueCanRead = ValueCanRead.MaxPowerDemand;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.MaxReactivePowerDemand;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.MaxApparentPowerDemand;
                                break;

                            case @"Max_UnResettable_L1_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L1CurrentMaxDema;
                                break;
                            case @"Max_UnResettable_L2_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L2CurrentMaxDema;
                                break;
                            case @"Max_UnResettable_L3_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L3CurrentMaxDema;
                                break;
                            case @"Max_UnResettable_N_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.NCurrentMaxDema;
                                break;

                            case @"Current_UnResettable_Total_Import_Demand_ActivePower_W_None":
                                valueCanRead = ValueCanRead.TotalPowerDemand;
                                break;
                            case @"Current_UnResettable_Total_Import_Demand_ReactivePower_var_None":
                                valueCanRead = ValueCanRead.TotalReactivePowerDemand;
                                break;
                            case @"Current_UnResettable_Total_Import_Demand_ApparentPower_VA_None":
                                valueCanRead = ValueCanRead.TotalApparentPowerDemand;
                                break;

                            case @"Current_UnResettable_L1_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L1CurrentDema;
                                break;
                            case @"Current_UnResettable_L2_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L2CurrentDema;
                                break;
                            case @"Current_UnResettable_L3_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.L3CurrentDema;
                                break;
                            case @"Current_UnResettable_N_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.NCurrentDema;
                                break;


                            // T1 demand maxima reuse the same names as the untariffed _None
                            // entries above, while T2 gets the ...T2 names. If one reply carries
                            // both the _None and the _T1 form of a reading, the second Add below
                            // throws on the duplicate name and the whole call returns null.
                            case @"Max_UnResettable_Total_Import_Demand_ActivePower_W_T1":
                                valueCanRead = ValueCanRead.MaxPowerDemand;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ActivePower_W_T2":
                                valueCanRead = ValueCanRead.MaxPowerDemandT2;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ReactivePower_var_T1":
                                valueCanRead = ValueCanRead.MaxReactivePowerDemand;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ReactivePower_var_T2":
                                valueCanRead = ValueCanRead.MaxReactivePowerDemandT2;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ApparentPower_VA_T1":
                                valueCanRead = ValueCanRead.MaxApparentPowerDemand;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_ApparentPower_VA_T2":
                                valueCanRead = ValueCanRead.MaxApparentPowerDemandT2;
                                break;

                            case @"Max_UnResettable_L1_Import_Demand_Current_A_T1":
                                valueCanRead = ValueCanRead.L1CurrentMaxDema;
                                break;
                            case @"Max_UnResettable_L2_Import_Demand_Current_A_T1":
                                valueCanRead = ValueCanRead.L2CurrentMaxDema;
                                break;
                            case @"Max_UnResettable_L3_Import_Demand_Current_A_T1":
                                valueCanRead = ValueCanRead.L3CurrentMaxDema;
                                break;

                            case @"Max_UnResettable_L1_Import_Demand_Current_A_T2":
                                valueCanRead = ValueCanRead.L1CurrentMaxDemaT2;
                                break;
                            case @"Max_UnResettable_L2_Import_Demand_Current_A_T2":
                                valueCanRead = ValueCanRead.L2CurrentMaxDemaT2;
                                break;
                            case @"Max_UnResettable_L3_Import_Demand_Current_A_T2":
                                valueCanRead = ValueCanRead.L3CurrentMaxDemaT2;
                                break;

                            case @"Max_UnResettable_N_Import_Demand_Current_A_T1":
                                valueCanRead = ValueCanRead.NCurrentMaxDema;
                                break;
                            case @"Max_UnResettable_N_Import_Demand_Current_A_T2":
                                valueCanRead = ValueCanRead.NCurrentMaxDemaT2;
                                break;

                            case @"Max_UnResettable_Total_Import_Demand_Current_A_T1":
                                valueCanRead = ValueCanRead.TotalCurrentMaxDema;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_Current_A_T2":
                                valueCanRead = ValueCanRead.TotalCurrentMaxDemaT2;
                                break;

                            case @"Current_UnResettable_Total_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.TotalCurrentDema;
                                break;
                            case @"Max_UnResettable_Total_Import_Demand_Current_A_None":
                                valueCanRead = ValueCanRead.TotalCurrentMaxDema;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_Password_None_None":
                                valueCanRead = ValueCanRead.Password;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_DemandInterval_Min_None":
                                valueCanRead = ValueCanRead.DemandInterval;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_SlideTime_Min_None":
                                valueCanRead = ValueCanRead.SlideTime;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_DisplayTime_Min_None":
                                valueCanRead = ValueCanRead.DisplayTime;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_LCDTime_Min_None":
                                valueCanRead = ValueCanRead.LCDTime;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_MeasurementMode_wh_None":
                                valueCanRead = ValueCanRead.MeasurementMode;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_OutputModeOfPulse1_wh_None":
                                valueCanRead = ValueCanRead.OutputModeOfPulse1;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_ConstantOfPulse1_wh_None":
                                valueCanRead = ValueCanRead.ConstantOfPulse1;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_PulseWidthOfPulse1_ms_None":
                                valueCanRead = ValueCanRead.PulseWidthOfPulse1;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_ParityBitAndStopBit_wh_None":
                                valueCanRead = ValueCanRead.ParityBitAndStopBit;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_CT1_A_None":
                                valueCanRead = ValueCanRead.CT1;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_CT2_A_None":
                                valueCanRead = ValueCanRead.CT2;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_PT1_V_None":
                                valueCanRead = ValueCanRead.PT1;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_PT2_V_None":
                                valueCanRead = ValueCanRead.PT2;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_CurrentDirectionCorrection_wh_None":
                                valueCanRead = ValueCanRead.CurrentDirectionCorrection;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_SystemType_wh_None":
                                valueCanRead = ValueCanRead.SystemType;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_SerialNumberOfMeter_wh_None":
                                valueCanRead = ValueCanRead.SerialNumberOfMeter;
                                break;

                            // The value is cast to Int16 and rendered as hex text with spaces
                            // removed. A value outside the Int16 range makes the decimal cast
                            // throw an OverflowException, which ends the whole call in the catch.
                            case @"Current_UnResettable_Total_Import_Normal_MeterCode_None_None":
                                valueCanRead = ValueCanRead.MeterCode;
                                {
                                    Int16 val = (Int16)value;
                                    string hexStr = "";
                                    stringValue = SYS_Tools.DH_Tools.StrHandling.ConvertWithNum.Int16ToHexStr(val, ref hexStr).Replace(" ", "");
                                }
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_HardwareVersion_None_None":
                                valueCanRead = ValueCanRead.HardwareVersion;
                                // "0." followed by 339 '#' prints every significant fraction digit
                                // without trailing zeros or exponent, then the text is padded to
                                // four characters: 12 gives "0012" and 1.5 gives "01.5".
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_FirmwareVersion_None_None":
                                valueCanRead = ValueCanRead.FirmwareVersion;
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_LotNumber_None_None":
                                valueCanRead = ValueCanRead.LotNumber;
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_MIDYear_None_None":
                                valueCanRead = ValueCanRead.MIDYear;
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_SoftwareVersion_None_None":
                                valueCanRead = ValueCanRead.SoftwareVersion;
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_CodeFlag_None_None":
                                valueCanRead = ValueCanRead.CodeFlag;
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            // CRC is cast to int and turned into hex text; as with MeterCode, a
                            // value outside the int range throws and fails the call.
                            case @"Current_UnResettable_Total_Import_Normal_CRC_None_None":
                                valueCanRead = ValueCanRead.CRC;
                                {
                                    int val = (int)value;
                                    string hexStr = "";
                                    stringValue = SYS_Tools.DH_Tools.StrHandling.ConvertWithNum.IntToHexStr(val, ref hexStr).Replace(" ", "");
                                }
                                break;
                            // The first two hardware serial parts are converted through long and
                            // the third through int; the three hex strings are joined later into
                            // HardwareSerialNumberTotal.
                            case @"Current_UnResettable_Total_Import_Normal_HardwareSerialNumberP1_None_None":
                                valueCanRead = ValueCanRead.HardwareSerialNumberP1;
                                {
                                    long val = (long)value;
                                    string Result = "";
                                    stringValue = SYS_Tools.DH_Tools.StrHandling.ConvertWithNum.Int64ToHexStr(val, ref Result).Replace(" ", "");
                                }
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_HardwareSerialNumberP2_None_None":
                                valueCanRead = ValueCanRead.HardwareSerialNumberP2;
                                {
                                    long val = (long)value;
                                    string Result = "";
                                    stringValue = SYS_Tools.DH_Tools.StrHandling.ConvertWithNum.Int64ToHexStr(val, ref Result).Replace(" ", "");
                                }
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_HardwareSerialNumberP3_None_None":
                                valueCanRead = ValueCanRead.HardwareSerialNumberP3;
                                {
                                    int val = (int)value;
                                    string Result = "";
                                    stringValue = SYS_Tools.DH_Tools.StrHandling.ConvertWithNum.IntToHexStr(val, ref Result).Replace(" ", "");
                                }
                                break;

                            case @"Current_UnResettable_Total_Import_Normal_SoftwareVersion2_None_None":
                                valueCanRead = ValueCanRead.SoftwareVersion2;
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            case @"Current_UnResettable_Total_Import_Normal_FirmwareVersion2_None_None":
                                valueCanRead = ValueCanRead.FirmwareVersion2;
                                stringValue = value.ToString("0." + new string('#', 339)).PadLeft(4, '0');
                                break;
                            // This key maps to the same name as the _wh_None form above, so a
                            // reply containing both triggers a duplicate-key exception at the Add
                            // below.
                            case @"Current_UnResettable_Total_Import_Normal_SerialNumberOfMeter_None_None":
                                valueCanRead = ValueCanRead.SerialNumberOfMeter;
                                break;

                                #endregion
                        }
                        // Only recognised items are stored. Text set by a case wins; otherwise the
                        // number is printed with the same 339-place pattern, so 230.10 becomes
                        // "230.1" and 5 becomes "5". Add throws on a second item with the same
                        // name.
                        if (valueCanRead != ValueCanRead.Nodata)
                        {
                            dataDic.Add(valueCanRead.ToString(), string.IsNullOrWhiteSpace(stringValue) ? value.ToString("0." + new string('#', 339)) : stringValue);
                        }
                    }

                    // When a reply carries a total but no phase-1 value, the total is copied under
                    // the phase-1 name: AngT to Ang1, PT to P1, QT to Q1, ST to S1. The total
                    // itself stays in the dictionary.
                    if (dataDic.ContainsKey(ValueCanRead.AngT.ToString()) && (!dataDic.ContainsKey(ValueCanRead.Ang1.ToString())))
                    {
                        dataDic.Add(ValueCanRead.Ang1.ToString(), dataDic[ValueCanRead.AngT.ToString()]);
                    }
                    if (dataDic.ContainsKey(ValueCanRead.PT.ToString()) && (!dataDic.ContainsKey(ValueCanRead.P1.ToString())))
                    {
                        dataDic.Add(ValueCanRead.P1.ToString(), dataDic[ValueCanRead.PT.ToString()]);
                    }
                    if (dataDic.ContainsKey(ValueCanRead.QT.ToString()) && (!dataDic.ContainsKey(ValueCanRead.Q1.ToString())))
                    {
                        dataDic.Add(ValueCanRead.Q1.ToString(), dataDic[ValueCanRead.QT.ToString()]);
                    }
                    if (dataDic.ContainsKey(ValueCanRead.ST.ToString()) && (!dataDic.ContainsKey(ValueCanRead.S1.ToString())))
                    {
                        dataDic.Add(ValueCanRead.S1.ToString(), dataDic[ValueCanRead.ST.ToString()]);
                    }
                    // When UAve, Ah and I1 are all present but ISum is not, ISum is filled from
                    // I1. This step needs I1 present, while the ISum-to-I1 step below needs it
                    // absent, so the two never both run in one call.
                    if (dataDic.ContainsKey(ValueCanRead.UAve.ToString()) && dataDic.ContainsKey(ValueCanRead.Ah.ToString()) && dataDic.ContainsKey(ValueCanRead.I1.ToString()) && (!dataDic.ContainsKey(ValueCanRead.ISum.ToString())))
                    {
                        dataDic.Add(ValueCanRead.ISum.ToString(), dataDic[ValueCanRead.I1.ToString()]);
                    }
                    // When USum is present without U1 and both PT and QT exist, the value moves
                    // from USum to U1 and USum is removed. PT and QT here are the decoded totals,
                    // not the phase-1 copies made above.
                    if (dataDic.ContainsKey(ValueCanRead.USum.ToString()) && (!dataDic.ContainsKey(ValueCanRead.U1.ToString()) && dataDic.ContainsKey(ValueCanRead.PT.ToString()) && dataDic.ContainsKey(ValueCanRead.QT.ToString())))
                    {
                        dataDic.Add(ValueCanRead.U1.ToString(), dataDic[ValueCanRead.USum.ToString()]);
                        dataDic.Remove(ValueCanRead.USum.ToString());
                    }
                    // Same move from ISum to I1 when I1 is missing and PT and QT exist; ISum is
                    // removed afterwards.
                    if (dataDic.ContainsKey(ValueCanRead.ISum.ToString()) && (!dataDic.ContainsKey(ValueCanRead.I1.ToString()) && dataDic.ContainsKey(ValueCanRead.PT.ToString()) && dataDic.ContainsKey(ValueCanRead.QT.ToString())))
                    {
                        dataDic.Add(ValueCanRead.I1.ToString(), dataDic[ValueCanRead.ISum.ToString()]);
                        dataDic.Remove(ValueCanRead.ISum.ToString());
                    }
                    #endregion

                    #region 生成列表返回数据
                    // The result follows the order of param: each requested name gets an entry,
                    // repeated names collapse to one, and names with no decoded value map to an
                    // empty string. For param "U1,X,U1" with only U1 = 230 decoded, the result is
                    // U1 = "230" and X = "".
                    Dictionary<string, string> DealWithDataDic = new Dictionary<string, string>();
                    foreach (var item in paramList)
                    {
                        if (!DealWithDataDic.ContainsKey(item))
                        {
                            DealWithDataDic.Add(item, "");
                        }
                        if (dataDic.TryGetValue(item, out string val))
                        {
                            DealWithDataDic[item] = val;
                        }
                    }
                    #endregion

                    #region 全读
                    // string.Split always returns at least one element, so this branch runs when
                    // the first requested name is empty, as with param "" or ",U1"; the ordered
                    // selection is then replaced by every decoded value.
                    if (paramList.Count == 0 || paramList[0].Length == 0)
                    {
                        DealWithDataDic = new Dictionary<string, string>();
                        foreach (var item in dataDic.Keys)
                        {
                            DealWithDataDic.Add(item, dataDic[item]);
                        }
                    }
                    #endregion

                    #region 必要数据
                    // When HardwareSerialNumberP1 is in the result, P2 and P3 are taken from the
                    // decoded values, whether requested or not (a missing part counts as empty).
                    // Their hex strings are concatenated and converted to text as
                    // HardwareSerialNumberTotal, which also fills that name when it was requested.
                    if (DealWithDataDic.ContainsKey("HardwareSerialNumberP1"))
                    {
                        string HardwareSerialNumberP1 = DealWithDataDic["HardwareSerialNumberP1"];
                        dataDic.TryGetValue("HardwareSerialNumberP2", out string HardwareSerialNumberP2);
                        dataDic.TryGetValue("HardwareSerialNumberP3", out string HardwareSerialNumberP3);

                        DealWithDataDic["HardwareSerialNumberTotal"] = SYS_Tools.DH_Tools.StrHandling.ConvertHexStrToASCII(HardwareSerialNumberP1 + HardwareSerialNumberP2 + HardwareSerialNumberP3);
                    }
                    #endregion
                    #region 显示分析数据
                    // Each returned pair is passed to CCLog as "DLL:name,value" with the Info type
                    // before the dictionary is returned.
                    foreach (string val in DealWithDataDic.Keys)
                    {
                        SYS_Tools.DH_Tools.ConsoleControl.CCLog("DLL:" + val + "," + DealWithDataDic[val], false, SYS_Tools.DH_Tools.ConsoleType.Info);
                    }
                    #endregion
                    return DealWithDataDic;
                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return null;
                }
            }

            /// <summary>
            /// Checks one received frame and returns only its inner bytes: a bare ACK comes back as
            /// its single byte, a short frame as its two middle bytes, and a long frame as the
            /// payload between the second header byte and the checksum. Bytes after the frame are
            /// ignored. A null or empty buffer sets revBuffer Error; a buffer shorter than its
            /// frame makes Array.Copy throw, and both that and an unknown first byte end in the
            /// catch with null.
            /// </summary>
            public static byte[] ReadDataCleaning(byte[] revBuffer, ref string errorMsg)
            {
                try
                {
                    if (revBuffer == null || revBuffer.Length == 0)
                    {
                        errorMsg = "revBuffer Error";
                        return null;
                    }
                    // Received bytes are copied into this scratch array, as long as the received
                    // buffer, at the same indices, cursor counting how many have been taken; step
                    // later marks where the kept bytes start.
                    byte[] frame = new byte[revBuffer.Length];
                    int step = 0;
                    int cursor = 0;
                    int n = 1;
                    // The first byte alone decides which frame layout is expected.
                    Array.Copy(revBuffer, cursor, frame, cursor, n);
                    cursor += n;
                    switch ((ResponseCodes)frame[cursor - 1])
                    {
                        // ACK keeps step 0 and cursor 1, so the final copy returns just that one
                        // byte.
                        case ResponseCodes.ACK:
                            {
                                step = 0;
                                break;
                            }

                        // A short frame is taken as exactly five bytes, copied one at a time into
                        // indices 1 to 4. Byte 4 must be the stop byte 0x16 and byte 3 must equal
                        // the checksum of bytes 1 and 2.
                        case ResponseCodes.SHORT_FRAME_START:
                            {
                                int shortDataLength = 5;

                                do
                                {
                                    Array.Copy(revBuffer, cursor, frame, cursor, n);
                                    cursor += n;
                                }
                                while (cursor < shortDataLength);
                                if (frame[cursor - 1] != (byte)ResponseCodes.FRAME_END)
                                {
                                    errorMsg = "DataLengthError";
                                    return null;
                                }
                                if (frame[cursor - 2] != CheckSum(frame, 1, 2))
                                {
                                    errorMsg = "CheckSumError";
                                    return null;
                                }
                                step = 1;

                                #region hot fix FC
                                // With step 1 and cursor 5, cursor becomes 2, so the final copy
                                // keeps bytes 1 and 2. For 10 7B 05 80 16 the result is 7B 05.
                                cursor -= step + 2;
                                #endregion

                                break;
                            }

                        // A long frame needs its four header bytes first: the single pass below
                        // copies bytes 1 to 3, since n = 4 - 1. Byte 3 must be 0x68 and bytes 1
                        // and 2 must hold the same length L.
                        case ResponseCodes.LONG_FRAME:
                            {
                                int longDataLength = 4;

                                do
                                {
                                    n = longDataLength - cursor;
                                    Array.Copy(revBuffer, cursor, frame, cursor, n);
                                    cursor += n;
                                }
                                while (cursor < longDataLength);
                                if (frame[cursor - 1] != (byte)ResponseCodes.LONG_FRAME)
                                {
                                    errorMsg = "DataError";
                                    return null;
                                }
                                if (frame[1] != frame[2])
                                {
                                    errorMsg = "CountError";
                                    return null;
                                }
                                // The full frame is 4 header bytes, L payload bytes, checksum and
                                // stop byte, so longDataLength becomes L + 6 and the next pass
                                // copies the rest in one step.
                                longDataLength += frame[1] + 2;

                                do
                                {
                                    n = longDataLength - cursor;
                                    Array.Copy(revBuffer, cursor, frame, cursor, n);
                                    cursor += n;
                                }
                                while (cursor < longDataLength);
                                if (frame[cursor - 1] != (byte)ResponseCodes.FRAME_END)
                                {
                                    errorMsg = "DataLengthError";
                                    return null;
                                }
                                // The checksum covers the L payload bytes starting at index 4,
                                // since cursor - 6 = L, and must equal the byte just before the
                                // stop byte.
                                if (frame[cursor - 2] != CheckSum(frame, 4, cursor - 4 - 2))
                                {
                                    errorMsg = "CheckSumError";
                                    return null;
                                }
                                step = 4;

                                #region hot fix FC
                                // cursor - 6 leaves L, so the final copy moves the L payload bytes
                                // from index 4 to the front. For 68 04 04 68 53 01 A3 01 F8 16 the
                                // result is 53 01 A3 01.
                                cursor -= step + 2;
                                #endregion

                                break;
                            }

                        // Any other first byte throws InvalidDataException, which the catch turns
                        // into a null result carrying that exception's message.
                        default:
                            throw new System.IO.InvalidDataException();
                    }
                    // Shifts the kept bytes to index 0 and trims the scratch array to their count;
                    // the result of CopyBuffer on that array is what the caller receives.
                    Array.Copy(frame, step, frame, 0, cursor);
                    Array.Resize(ref frame, cursor);
                    return SYS_Tools.DH_Tools.ByteHandling.CopyBuffer(frame);

                }
                catch (Exception e)
                {
                    errorMsg = e.Message;
                    return null;
                }
            }
        }
        #endregion

        #region 协议参数 Protocol parameters
        /// <summary>
        /// The names of these enums, not their numbers, make up the segments of the MBusDataModel
        /// key, so renaming a member changes the keys the AnalysisDataDetail switch must match.
        /// </summary>
        public enum ValueType { Current = 0, Max = 1, Min = 2, }

        /// <summary>
        /// ValueItem supplies the measurement segment of the key; names such as Voltage,
        /// ActiveEnergy or MeterCode appear in the sixth position of each case string.
        /// </summary>
        public enum ValueItem { Voltage, Current, ActiveEnergy, ReactiveEnergy, ActivePower, ReactivePower, Frequency, PowerFactor, VoltsTHD, CurrentTHD, ApparentPower, Angle, VAh, Ah, Password, DemandInterval, SlideTime, DisplayTime, LCDTime, MeasurementMode, OutputModeOfPulse1, ConstantOfPulse1, PulseWidthOfPulse1, ParityBitAndStopBit, CT1, CT2, PT1, PT2, CurrentDirectionCorrection, SystemType, MeterCode, LotNumber, MIDYear, SoftwareVersion, HardwareVersion, FirmwareVersion, CodeFlag, CRC, HardwareSerialNumberP1, HardwareSerialNumberP2, HardwareSerialNumberP3, SoftwareVersion2, FirmwareVersion2, SerialNumberOfMeter, ModelOrVersion }
        public enum Demand { Normal = 0, Demand = 1, }
        public enum Direction { Total, Import, Export, }
        /// <summary>
        /// UnitType supplies the seventh key segment; several configuration readings carry wh as
        /// their unit in their keys, for example MeasurementMode_wh.
        /// </summary>
        public enum UnitType { None, A, V, W, Hz, var, wh, VArh, THD, VA, Degree, VAh, Ah, Min, ms }
        public enum Resettable { Resettable, UnResettable }
        public enum Phase { Total, L1, L2, L3, N, L1L2, L2L3, L3L1, AvgLN, AvgLL }
        /// <summary>
        /// Tariff gives the last key segment; only active energy totals, resettable active energy
        /// totals and demand maxima have T1 or T2 cases in the lookup.
        /// </summary>
        public enum Tariff { None = 0, T1 = 1, T2 = 2 }

        /// <summary>
        /// Names of this enum are the keys of the AnalysisDataDetail result and the names callers
        /// list in param, so renaming a member changes what callers must send and read. Nodata
        /// marks an item whose key is not recognised and is never stored; the enum is also
        /// enumerated once to fill Name_CanRead.
        /// </summary>
        public enum ValueCanRead
        {
            Nodata,
            U1,
            U2,
            U3,
            I1,
            I2,
            I3,
            P1,
            P2,
            P3,
            S1,
            S2,
            S3,
            Q1,
            Q2,
            Q3,
            PF1,
            PF2,
            PF3,
            Ang1,
            Ang2,
            Ang3,
            UAve,
            IAve,
            USum,
            ISum,
            PT,
            ST,
            QT,
            PFT,
            AngT,
            Fn,
            IN,
            ImportkWh,
            ExportkWh,
            ImportkVArh,
            ExportkVArh,
            kVAh,
            Ah,
            Totalkwh,
            TotalkwhT1,
            TotalkwhT2,
            Totalkvarh,
            TotalkvarhT1,
            TotalkvarhT2,
            L1ImportkWh,
            L2ImportkWh,
            L3ImportkWh,
            L1ExportkWh,
            L2ExportkWh,
            L3ExportkWh,
            L1TotalkWh,
            L2TotalkWh,
            L3TotalkWh,
            L1ImportkVArh,
            L2ImportkVArh,
            L3ImportkVArh,
            L1ExportkVArh,
            L2ExportkVArh,
            L3ExportkVArh,
            L1TotalkVArh,
            L2TotalkVArh,
            L3TotalkVArh,
            TotalPowerDemand,
            TotalReactivePowerDemand,
            TotalApparentPowerDemand,
            MaxPowerDemand,
            MaxPowerDemandT2,
            MaxReactivePowerDemand,
            MaxReactivePowerDemandT2,
            MaxApparentPowerDemand,
            MaxApparentPowerDemandT2,
            ImportPowerDemand,
            ImportMaxPowerDemand,
            ExportPowerDemand,
            ExportMaxPowerDemand,
            L1CurrentDema,
            L2CurrentDema,
            L3CurrentDema,
            NCurrentDema,
            TotalCurrentDema,
            L1CurrentMaxDema,
            L2CurrentMaxDema,
            L3CurrentMaxDema,
            TotalCurrentMaxDema,
            NCurrentMaxDema,
            L1CurrentMaxDemaT2,
            L2CurrentMaxDemaT2,
            L3CurrentMaxDemaT2,
            TotalCurrentMaxDemaT2,
            NCurrentMaxDemaT2,
            ResetTotalkWh,
            ResetTotalkWhT1,
            ResetTotalkWhT2,
            ResetTotalkVArh,
            ResetImportkWh,
            ResetExportkWh,
            ResetImportkVArh,
            ResetExportkVArh,
            ResetNetkWh,
            ResetNetkVArh,
            U12,
            U23,
            U31,
            ULAve,
            AngAve,
            Password,
            DemandInterval,
            SlideTime,
            DisplayTime,
            LCDTime,
            MeasurementMode,
            OutputModeOfPulse1,
            ConstantOfPulse1,
            PulseWidthOfPulse1,
            ParityBitAndStopBit,
            CT1,
            CT2,
            PT1,
            PT2,
            CurrentDirectionCorrection,
            SystemType,
            MeterCode,
            LotNumber,
            MIDYear,
            SoftwareVersion,
            HardwareVersion,
            FirmwareVersion,
            CodeFlag,
            CRC,
            HardwareSerialNumberP1,
            HardwareSerialNumberP2,
            HardwareSerialNumberP3,
            SoftwareVersion2,
            FirmwareVersion2,
            SerialNumberOfMeter,
            ModelOrVersion,
        }
        #endregion
    }
}
