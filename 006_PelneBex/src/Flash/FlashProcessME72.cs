using DiagnoseFramework;

namespace Flash
{
    /// <summary>ME7.2: KWP2000 on the K-line at 0x11, flash 0x800000-0x880000.</summary>
    public class FlashProcessME72 : FlashProcess
    {
        public FlashProcessME72(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, KLine(0x11), 0x800000, 0x880000, false)
        {
        }
    }
}
