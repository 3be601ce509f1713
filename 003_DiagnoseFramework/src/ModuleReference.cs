namespace DiagnoseFramework
{
    /// <summary>
    /// One entry of ModuleReferences.xml: address, indexes, module id, file and description.
    /// </summary>
    public class ModuleReference
    {
        public byte DeviceAddress;
        public string VariantIndex;
        public string DiagnosticIndex;
        public string ModuleID;
        public string FileName;
        public string Description;
    }
}
