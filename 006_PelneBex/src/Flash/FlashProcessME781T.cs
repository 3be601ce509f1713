using DiagnoseFramework;

namespace Flash
{
    /// <summary>ME7.8.1T and ME7.8.2: KWP2000 services on CAN 0x5F0/0x6F0, flash 0x800000-0x900000; in recovery (module ME781TRecovery) the ECU answers on the K-line at 0x11.</summary>
    public class FlashProcessME781T : FlashProcess
    {
        public FlashProcessME781T(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, flashReadData.ModuleId == "ME781TRecovery" ? KLine(0x11) : Can("UDS", 0x5F0, 0x6F0), 0x800000, 0x900000, false)
        {
        }
    }
}
