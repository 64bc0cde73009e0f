/*
 * Decodes single M-Bus header bytes into fields by bit masks. DIF gives the data type, function,
 * storage LSB and extension flag, and DIFE gives storage number, tariff and device. The VIFE
 * classes map a value-information extension byte to a unit and a power-of-ten Magnitude. Every
 * class reads bit 7 as the extension flag, and the VIFE variants then clear that bit so their code
 * tables match 0x00–0x7F. Each object is fixed once constructed and shares no state with the
 * others.
 */
using System.Collections.Generic;

namespace MeterBusLibrary.Domain
{
    internal class DIF
    {
        /// <summary>
        /// Gives the byte count of the value: the bit width from LenghtsInBits divided by 8, so 48
        /// bits for _12_digit_BCD gives 6. Variable length returns -1 because its size sits in the
        /// value's own first byte, as VariableLengthData.ReadValue reads it; a DataTypes value
        /// missing from the table throws KeyNotFoundException.
        /// </summary>
        public int Length
        {
            get
            {
                if (DataType == DataTypes._variable_length) return -1; //can't tell length
                return LenghtsInBits[DataType] / 8;
            }
        }
        public DataTypes DataType { get; }
        public Functions Function { get; }
        public bool StorageLSB { get; }
        public bool Extension { get; }

        /// <summary>
        /// Bit widths per data type; _No_data maps to 0, so Length is 0, and the _variable_length
        /// entry is never read because Length returns early.
        /// </summary>
        private Dictionary<DataTypes, int> LenghtsInBits = new Dictionary<DataTypes, int>
        {
            { DataTypes._No_data, 0 },
            { DataTypes._8_Bit_Integer, 8 },
            { DataTypes._16_Bit_Integer, 16 },
            { DataTypes._32_Bit_Integer, 32 },
            { DataTypes._64_Bit_Integer, 64 },
            { DataTypes._2_digit_BCD, 8 },
            { DataTypes._4_digit_BCD, 16 },
            { DataTypes._6_digit_BCD, 24 },
            { DataTypes._8_digit_BCD, 32 },

            { DataTypes._variable_length, 0 },

            { DataTypes._12_digit_BCD, 48 },
        };

        /// <summary>
        /// Bits 0–3 give DataType, bits 4–5 Function, bit 6 StorageLSB and bit 7 Extension; for
        /// example, 0x94 (1001 0100) gives type bits 0100, function 1, StorageLSB false and
        /// Extension true.
        /// </summary>
        public DIF(byte b)
        {
            DataType = (DataTypes)(b & 0b0_1111);
            Function = (Functions)((b & 0b11_0000) >> 4);
            StorageLSB = (b & 0b100_0000) != 0;
            Extension = (b & 0b1000_0000) != 0;
        }
    }

    internal class DIFE
    {
        public int StorageNumber { get; }
        public int Tariff { get; }
        public int Device { get; }
        public bool Extension { get; }

        /// <summary>
        /// Bits 0–3 give StorageNumber, bits 4–5 Tariff, bit 6 Device and bit 7 Extension; for
        /// example, 0x93 gives storage 3, tariff 1, device 0 and Extension true.
        /// </summary>
        public DIFE(byte b)
        {
            StorageNumber = b & 0b1111;
            Tariff = (b & 0b11_0000) >> 4;
            Device = (b & 0b100_0000) >> 6;
            Extension = (b & 0b1000_0000) != 0;
        }
    }

    internal class VIFE
    {
        public bool Extension { get; }
        public UnitsVariableData Units { get; }
        public int Magnitude { get; }

        /// <summary>
        /// Reads only the extension flag from bit 7.
        /// </summary>
        public VIFE(byte b)
        {
            Extension = (b & 0b1000_0000) != 0;
            b &= 0b111_1111;
        }
    }

    internal class VIFE_FB
    {
        public bool Extension { get; }
        public UnitsVariableData Units { get; }
        public int Magnitude { get; }
        public VIFE_FB(byte b)
        {
            Extension = (b & 0b1000_0000) != 0;
            // With bit 7 cleared first, 0x81 and 0x01 decode alike. Magnitude is the exponent:
            // 0x00 gives -1 and 0x01 gives 0 (MWh), 0x02 gives 0 and 0x03 gives 1 (kVARh), and
            // 0x28 gives -1 and 0x29 gives 0. Any other code leaves Units at its default and
            // Magnitude at 0.
            b &= 0b111_1111;
            //Units in 10^(x-1) MWh
            if (b >= 0x00 && b <= 0x01)
            {
                Units = UnitsVariableData.ActiveEnergy_MWh;
                Magnitude = (b & 0b111) - 1;
            }
            //Units in 10^x * kVARh
            else if (b >= 0x02 && b <= 0x03)
            {
                Units = UnitsVariableData.ReactiveEnergy_kVARh;
                Magnitude = (b & 0b1) + 0;
            }
            //Units in 10^(x-1) * MWh
            else if (b >= 0x28 && b <= 0x29)
            {
                Units = UnitsVariableData.ActiveEnergy_MWh;
                Magnitude = (b & 0b111) - 1;
            }
        }
    }

    internal class VIFE_FF
    {
        public bool Extension { get; }
        public UnitsVariableData Units { get; }
        public int Magnitude { get; }

        public VIFE_FF(byte b)
        {
            Extension = (b & 0b1000_0000) != 0;
            b &= 0b111_1111;

            // Codes 0x00–0x09, 0x72 and 0x73 name a phase or qualifier and get Magnitude
            // int.MinValue, which sets them apart from scaled units whose exponent is a small
            // number.
            switch (b)
            {
                case 0x00:
                    Units = UnitsVariableData.Total;
                    Magnitude = int.MinValue;
                    break;
                case 0x01:
                    Units = UnitsVariableData.L1;
                    Magnitude = int.MinValue;
                    break;
                case 0x02:
                    Units = UnitsVariableData.L2;
                    Magnitude = int.MinValue;
                    break;
                case 0x03:
                    Units = UnitsVariableData.L3;
                    Magnitude = int.MinValue;
                    break;
                case 0x04:
                    Units = UnitsVariableData.N;
                    Magnitude = int.MinValue;
                    break;
                case 0x05:
                    Units = UnitsVariableData.L1L2;
                    Magnitude = int.MinValue;
                    break;
                case 0x06:
                    Units = UnitsVariableData.L2L3;
                    Magnitude = int.MinValue;
                    break;
                case 0x07:
                    Units = UnitsVariableData.L3L1;
                    Magnitude = int.MinValue;
                    break;
                case 0x08:
                    Units = UnitsVariableData.AverageLineToNeutral;
                    Magnitude = int.MinValue;
                    break;
                case 0x09:
                    Units = UnitsVariableData.AverageLineToLine;
                    Magnitude = int.MinValue;
                    break;
                case 0x72:
                    Units = UnitsVariableData.ResettableEnergy;
                    Magnitude = int.MinValue;
                    break;
                case 0x73:
                    Units = UnitsVariableData.Demand;
                    Magnitude = int.MinValue;
                    break;
                default:
                    // The low three bits give an exponent offset by -3, so 0x40, 0x58 or 0x60 give
                    // -3 and 0x47, 0x5F or 0x67 give 4; 0x5B is Frequency_Hz with Magnitude 0.
                    // Unmatched codes keep the default Units and Magnitude 0.
                    if (b >= 0x40 && b <= 0x47)
                    {
                        Units = UnitsVariableData.Angle;
                        Magnitude = (b & 0b111) - 3;
                    }
                    else if (b >= 0x58 && b <= 0x5F)
                    {
                        Units = UnitsVariableData.Frequency_Hz;
                        Magnitude = (b & 0b111) - 3;
                    }
                    else if (b >= 0x60 && b <= 0x67)
                    {
                        Units = UnitsVariableData.PowerFactor;
                        Magnitude = (b & 0b111) - 3;
                    }
                    break;
            }
        }
    }

    internal class VIFE_FD
    {
        public bool Extension { get; }
        public UnitsVariableData Units { get; }
        public int Magnitude { get; }
        public VIFE_FD(byte b)
        {
            Extension = (b & 0b1000_0000) != 0;
            b &= 0b111_1111;

            // Identification and status codes get Magnitude 0; the voltage and current ranges
            // carry their exponent in the low four bits.
            if (b == 0x0A)
            {
                Units = UnitsVariableData.Manufacturer;
                Magnitude = 0;
            }
            else if (b == 0x0C)
            {
                Units = UnitsVariableData.ModelOrVersion;
                Magnitude = 0;
            }
            else if (b == 0x0D)
            {
                Units = UnitsVariableData.HardwareVersion;
                Magnitude = 0;
            }
            else if (b == 0x0E)
            {
                Units = UnitsVariableData.FirmwareVersion;
                Magnitude = 0;
            }
            else if (b == 0x0F)
            {
                Units = UnitsVariableData.OtherSoftwareVersion;
                Magnitude = 0;
            }
            else if (b == 0x1A)
            {
                Units = UnitsVariableData.DigitalOutputByBinary;
                Magnitude = 0;
            }
            else if (b == 0x1B)
            {
                Units = UnitsVariableData.DigitalInputBinary;
                Magnitude = 0;
            }
            else if (b == 0x1C)
            {
                Units = UnitsVariableData.BaudRate;
                Magnitude = 0;
            }
            else if (b >= 0x40 && b <= 0x4F)
            {
                Units = UnitsVariableData.Voltage_V;
                // Offset is -9: 0x40 gives -9, 0x49 gives 0 and 0x4F gives 6.
                Magnitude = (b & 0b1111) - 9;
            }
            else if (b >= 0x50 && b <= 0x5F)
            {
                Units = UnitsVariableData.Current_A;
                // Offset is -12: 0x50 gives -12, 0x5C gives 0 and 0x5F gives 3.
                Magnitude = (b & 0b1111) - 12;
            }
            else if (b == 0x61)
            {
                Units = UnitsVariableData.CumulatingCounter;
                Magnitude = 0;
            }
            else if (b == 0x16)
            {
                Units = UnitsVariableData.Password;
                Magnitude = 0;
            }
        }
    }
}
