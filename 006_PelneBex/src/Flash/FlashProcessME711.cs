using DiagnoseFramework;

namespace Flash
{
    /// <summary>ME7.1.1: KWP2000 on the K-line at 0x10, flash 0x800000-0x900000.</summary>
    public class FlashProcessME711 : FlashProcess
    {
        public FlashProcessME711(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, KLine(0x10), 0x800000, 0x900000, false)
        {
        }
    }
}
