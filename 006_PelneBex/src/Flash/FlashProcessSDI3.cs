using DiagnoseFramework;

namespace Flash
{
    /// <summary>Siemens SDI3 (CAN 0x5F0/0x6F0) and SDI4 (CAN 0x40/0x60): KWP2000 services, flash 0x000000-0x200000.</summary>
    public class FlashProcessSDI3 : FlashProcess
    {
        public FlashProcessSDI3(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig)
            : base(vehicleConnector, flashReadData, flashConfig, flashReadData.ModuleId == "SDI4" ? Can("UDS", 0x40, 0x60) : Can("UDS", 0x5F0, 0x6F0), 0x000000, 0x200000, false)
        {
        }
    }
}
