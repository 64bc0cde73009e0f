/*
 * Unit and description tags for values carried in variable-length blocks. Only the first two
 * members have explicit values, so each later member takes one more than the member before it.
 */
namespace MeterBusLibrary.Domain
{
    /// <summary>
    /// Definition of the unit for data values that are coded in the VIFblocks of variable length
    /// </summary>
    public enum UnitsVariableData : int
    {
        /// <summary>
        /// 0000 and the 001 below are decimal literals, so these are 0 and 1, not bit patterns.
        /// </summary>
        ActiveEnergy_Wh = 0000,
        Power_W = 001,
        /// <summary>
        /// This counts on from Power_W's 1, so it is 2 and, for example, BaudRate is 17. Inserting
        /// or reordering a member shifts every later value.
        /// </summary>
        FabricationNo,
        EnhancedIdentification,
        BusAddress,
        Extension_7B,
        VIF_string,
        Extension_7D,
        AnyVIF,
        ManufacturerSpecific,
        Manufacturer,
        ModelOrVersion,
        HardwareVersion,
        FirmwareVersion,
        OtherSoftwareVersion,
        DigitalOutputByBinary,
        DigitalInputBinary,
        BaudRate,
        Voltage_V,
        Current_A,
        CumulatingCounter,
        Password,
        ActiveEnergy_MWh,
        ReactiveEnergy_kVARh,
        Power_MW,
        Total,
        L1,
        L2,
        L3,
        N,
        L1L2,
        L2L3,
        L3L1,
        AverageLineToNeutral,
        AverageLineToLine,
        Angle,
        Frequency_Hz,
        PowerFactor,
        ResettableEnergy,
        Demand
    }
}
