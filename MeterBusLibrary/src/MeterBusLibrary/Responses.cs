/*
 * The replies ResponseMessage.Parse gives. Base alone is an acknowledgement; VariableData is a
 * CI 0x72 reply: the fixed header, then data records up to the end of the data or up to the
 * manufacturer data. Each record is decoded by the DIF, DIFE and VIFE classes in Domain into a
 * value as read, a description in words, and an MBus.MBusDataModel whose key
 * MBus.Analysis.AnalysisDataDetail switches on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MeterBusLibrary.Domain;
using MeterBusLibrary.Helpers;
using Protocol_Tool;

namespace MeterBusLibrary
{
    internal class Responses
    {
        /// <summary>
        /// A reply with no data: the acknowledgement 0xE5.
        /// </summary>
        internal class Base
        {
        }

        internal class VariableData : Base
        {
            public List<DataRecord> Items { get; } = new List<DataRecord>();

            /// <summary>
            /// data is what follows the CI byte: 12 header bytes, then the records. 0x2F is a
            /// fill byte; a DIF of 0x0F or 0x1F says manufacturer data follows, which is not read.
            /// </summary>
            public VariableData(byte[] data)
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
                {
                    // Identification number, manufacturer, version, medium, access number, status
                    // and signature are not read.
                    DataRecord.ReadExactly(reader, 12);

                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        byte dif = reader.ReadByte();
                        if (dif == 0x2F) continue;
                        if (dif == 0x0F || dif == 0x1F) break;
                        Items.Add(new DataRecord(dif, reader));
                    }
                }
            }
        }

        /// <summary>
        /// One record: DIF, DIFEs, VIF, VIFEs and the data.
        /// </summary>
        internal class DataRecord
        {
            /// <summary>
            /// The value as read: sbyte, short, int or long for binary integers, the digit text of
            /// BCD, whatever VariableLengthData.ReadValue gives for variable length, null for no
            /// data.
            /// </summary>
            public object Value { get; }
            public MBus.MBusDataModel NormalizedValue { get; } = new MBus.MBusDataModel();
            private readonly string description;

            public DataRecord(byte difByte, BinaryReader reader)
            {
                DIF dif = new DIF(difByte);
                // Storage number: the DIF's bit, then four bits per DIFE; tariff: two bits per DIFE;
                // sub-unit: one bit per DIFE.
                long storage = dif.StorageLSB ? 1 : 0;
                int tariff = 0;
                int subUnit = 0;
                bool extension = dif.Extension;
                for (int i = 0; extension; i++)
                {
                    DIFE dife = new DIFE(reader.ReadByte());
                    storage |= (long)dife.StorageNumber << (1 + 4 * i);
                    tariff |= dife.Tariff << (2 * i);
                    subUnit |= dife.Device << i;
                    extension = dife.Extension;
                }

                byte vif = reader.ReadByte();
                List<byte> vifes = new List<byte>();
                extension = (vif & 0b1000_0000) != 0;
                while (extension)
                {
                    byte b = reader.ReadByte();
                    vifes.Add(b);
                    extension = new VIFE(b).Extension;
                }

                #region 单位 unit
                // units stays null for a code none of the tables here knows.
                UnitsVariableData? units = null;
                int magnitude = 0;
                int firstQualifier = 0;
                int code = vif & 0b111_1111;
                if (code <= 0x07)
                {
                    units = UnitsVariableData.ActiveEnergy_Wh;
                    magnitude = code - 3;
                }
                else if (code >= 0x28 && code <= 0x2F)
                {
                    units = UnitsVariableData.Power_W;
                    magnitude = (code & 0b111) - 3;
                }
                else if (code == 0x78) units = UnitsVariableData.FabricationNo;
                else if (code == 0x79) units = UnitsVariableData.EnhancedIdentification;
                else if (code == 0x7A) units = UnitsVariableData.BusAddress;
                else if (code == 0x7C) units = UnitsVariableData.VIF_string;
                else if (code == 0x7E) units = UnitsVariableData.AnyVIF;
                else if (code == 0x7B || code == 0x7D || code == 0x7F)
                {
                    units = code == 0x7B ? UnitsVariableData.Extension_7B : code == 0x7D ? UnitsVariableData.Extension_7D : UnitsVariableData.ManufacturerSpecific;
                    if (vifes.Count > 0)
                    {
                        UnitsVariableData extUnits;
                        int extMagnitude;
                        if (code == 0x7B) { VIFE_FB v = new VIFE_FB(vifes[0]); extUnits = v.Units; extMagnitude = v.Magnitude; }
                        else if (code == 0x7D) { VIFE_FD v = new VIFE_FD(vifes[0]); extUnits = v.Units; extMagnitude = v.Magnitude; }
                        else { VIFE_FF v = new VIFE_FF(vifes[0]); extUnits = v.Units; extMagnitude = v.Magnitude; }
                        firstQualifier = 1;
                        // A code the table does not know leaves Units at its default
                        // ActiveEnergy_Wh, which none of the three tables gives otherwise.
                        units = extUnits == UnitsVariableData.ActiveEnergy_Wh ? null : extUnits;
                        magnitude = extMagnitude == int.MinValue ? 0 : extMagnitude;
                    }
                }
                // Plain-text unit: a length byte and the text follow the VIFEs.
                string unitText = code == 0x7C ? VariableLengthData.ReadString(reader) : null;
                #endregion

                #region 限定 qualifiers
                List<string> words = new List<string>();
                for (int i = firstQualifier; i < vifes.Count; i++)
                {
                    int q = vifes[i] & 0b111_1111;
                    // Standard combinable codes: contributions taken (import) or given (export).
                    if (q == 0x3B)
                    {
                        NormalizedValue.Direction = MBus.Direction.Import;
                        words.Add("Import");
                        continue;
                    }
                    if (q == 0x3C)
                    {
                        NormalizedValue.Direction = MBus.Direction.Export;
                        words.Add("Export");
                        continue;
                    }
                    VIFE_FF qualifier = new VIFE_FF(vifes[i]);
                    if (qualifier.Magnitude != int.MinValue)
                    {
                        words.Add($"VIFE {q:X2}");
                        continue;
                    }
                    words.Add(qualifier.Units.ToString());
                    switch (qualifier.Units)
                    {
                        case UnitsVariableData.ResettableEnergy:
                            NormalizedValue.Resettable = MBus.Resettable.Resettable;
                            break;
                        case UnitsVariableData.Demand:
                            NormalizedValue.Demand = MBus.Demand.Demand;
                            break;
                        case UnitsVariableData.Total:
                            NormalizedValue.Phase = MBus.Phase.Total;
                            NormalizedValue.Direction = MBus.Direction.Total;
                            break;
                        default:
                            // L1 … AverageLineToLine follow Total in the same order as MBus.Phase.
                            NormalizedValue.Phase = (MBus.Phase)(qualifier.Units - UnitsVariableData.Total);
                            break;
                    }
                }
                #endregion

                #region 数据 data
                switch (dif.DataType)
                {
                    case DataTypes._No_data:
                        Value = null;
                        break;
                    case DataTypes._8_Bit_Integer:
                        Value = reader.ReadSByte();
                        break;
                    case DataTypes._16_Bit_Integer:
                        Value = reader.ReadInt16();
                        break;
                    case DataTypes._32_Bit_Integer:
                        Value = reader.ReadInt32();
                        break;
                    case DataTypes._64_Bit_Integer:
                        Value = reader.ReadInt64();
                        break;
                    case DataTypes._2_digit_BCD:
                    case DataTypes._4_digit_BCD:
                    case DataTypes._6_digit_BCD:
                    case DataTypes._8_digit_BCD:
                    case DataTypes._12_digit_BCD:
                        Value = ReadExactly(reader, dif.Length).BCDToString();
                        break;
                    case DataTypes._variable_length:
                        Value = VariableLengthData.ReadValue(reader);
                        break;
                    default:
                        throw new InvalidDataException($"DIF {difByte:X2} not supported");
                }
                #endregion

                #region 标准化 normalized value
                // Functions and MBus.ValueType share their numbers: Current, Max, Min.
                NormalizedValue.ValueType = (MBus.ValueType)dif.Function;
                NormalizedValue.Tariff = (MBus.Tariff)tariff;
                int scale = magnitude;
                // MBusDataModel holds no storage number or sub-unit, so a stored (historic) value or
                // one of a sub-unit gets no reading, as a record of an unknown unit does.
                switch (storage == 0 && subUnit == 0 ? units : null)
                {
                    case UnitsVariableData.ActiveEnergy_Wh:
                        NormalizedValue.item = MBus.ValueItem.ActiveEnergy;
                        NormalizedValue.Unit = MBus.UnitType.wh;
                        break;
                    case UnitsVariableData.ActiveEnergy_MWh:
                        NormalizedValue.item = MBus.ValueItem.ActiveEnergy;
                        NormalizedValue.Unit = MBus.UnitType.wh;
                        scale += 6;
                        break;
                    case UnitsVariableData.ReactiveEnergy_kVARh:
                        NormalizedValue.item = MBus.ValueItem.ReactiveEnergy;
                        NormalizedValue.Unit = MBus.UnitType.VArh;
                        scale += 3;
                        break;
                    case UnitsVariableData.Power_W:
                        NormalizedValue.item = MBus.ValueItem.ActivePower;
                        NormalizedValue.Unit = MBus.UnitType.W;
                        break;
                    case UnitsVariableData.Voltage_V:
                        NormalizedValue.item = MBus.ValueItem.Voltage;
                        NormalizedValue.Unit = MBus.UnitType.V;
                        break;
                    case UnitsVariableData.Current_A:
                        NormalizedValue.item = MBus.ValueItem.Current;
                        NormalizedValue.Unit = MBus.UnitType.A;
                        break;
                    case UnitsVariableData.Angle:
                        NormalizedValue.item = MBus.ValueItem.Angle;
                        NormalizedValue.Unit = MBus.UnitType.Degree;
                        break;
                    case UnitsVariableData.Frequency_Hz:
                        NormalizedValue.item = MBus.ValueItem.Frequency;
                        NormalizedValue.Unit = MBus.UnitType.Hz;
                        break;
                    case UnitsVariableData.PowerFactor:
                        NormalizedValue.item = MBus.ValueItem.PowerFactor;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.HardwareVersion:
                        NormalizedValue.item = MBus.ValueItem.HardwareVersion;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.FirmwareVersion:
                        NormalizedValue.item = MBus.ValueItem.FirmwareVersion;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.ModelOrVersion:
                        NormalizedValue.item = MBus.ValueItem.ModelOrVersion;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.Password:
                        NormalizedValue.item = MBus.ValueItem.Password;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.OtherSoftwareVersion:
                        NormalizedValue.item = MBus.ValueItem.SoftwareVersion;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                    case UnitsVariableData.FabricationNo:
                        NormalizedValue.item = MBus.ValueItem.SerialNumberOfMeter;
                        NormalizedValue.Unit = MBus.UnitType.None;
                        break;
                }
                // A value that is not a number (text, no data) keeps the model's decimal.MinValue.
                if (TryGetNumber(Value, out decimal number))
                {
                    for (; scale > 0; scale--) number *= 10m;
                    for (; scale < 0; scale++) number /= 10m;
                    NormalizedValue.Value = number;
                }
                #endregion

                description = $"{dif.Function} {(units.HasValue ? units.ToString() : $"VIF {code:X2}")}"
                    + (unitText != null ? $" \"{unitText}\"" : "")
                    + (magnitude != 0 ? $" E{magnitude}" : "")
                    + (words.Count > 0 ? " " + string.Join(" ", words) : "")
                    + $" Tariff {tariff} Storage {storage}";
            }

            /// <summary>
            /// Function, unit, magnitude (power of ten of the unit, when not 0), qualifiers, tariff
            /// and storage number, for example "Instantaneous Voltage_V E-1 L1 Tariff 0 Storage 0".
            /// </summary>
            public override string ToString() => description;

            /// <summary>
            /// ReadBytes returns fewer bytes at the end of the data; a record cut short throws.
            /// </summary>
            internal static byte[] ReadExactly(BinaryReader reader, int count)
            {
                byte[] bytes = reader.ReadBytes(count);
                if (bytes.Length != count) throw new EndOfStreamException();
                return bytes;
            }

            private static bool TryGetNumber(object value, out decimal number)
            {
                number = 0m;
                if (value == null) return false;
                if (value is string text) return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
                try
                {
                    number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
        }
    }
}
