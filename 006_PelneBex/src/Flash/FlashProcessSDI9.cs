/*
 * Adds no behaviour of its own: FlashProcess does all the work, and this class only fixes the
 * values its constructor receives.
 */
using DiagnoseFramework;

namespace Flash
{
    /// <summary>SDI9: UDS services on CAN 0x7E0/0x7E8, flash 0x000000-0x200000.</summary>
    public class FlashProcessSDI9 : FlashProcess
    {
        public FlashProcessSDI9(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, Can("UDS2", 0x7E0, 0x7E8), 0x000000, 0x200000, true)
        {
        }
    }
}
