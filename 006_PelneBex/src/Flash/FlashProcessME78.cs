using DiagnoseFramework;

namespace Flash
{
    /// <summary>ME7.8, ME7.8 turbo and ME7.8.1: KWP2000 on the K-line at 0x11, flash 0x800000-0x900000.</summary>
    public class FlashProcessME78 : FlashProcess
    {
        public FlashProcessME78(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, KLine(0x11), 0x800000, 0x900000, false)
        {
        }
    }
}
