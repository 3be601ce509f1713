namespace DiagnoseFramework
{
    /// <summary>
    /// A control unit found on the bus: its address and the indexes it reported.
    /// </summary>
    public class ControlModuleID
    {
        public byte DeviceAddress;
        public ushort DiagnosticIndex;
        public ushort VariantIndex;
    }
}
