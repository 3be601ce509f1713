using System.Collections.Generic;

namespace DiagnoseFramework
{
    /// <summary>
    /// The shared VAG fault-code and lookup files, parsed once and reused by every module that
    /// links them.
    /// </summary>
    public static class VAGSharedObjects
    {
        public static bool VagFaultsLoaded { get; set; }
        public static bool VagObjLoaded { get; set; }
        public static bool DisplayPCode { get; set; }
        public static FaultCode[] VagFaultMaster { get; set; }
        public static Dictionary<uint, FaultCode> FaultDict { get; set; }
        public static string FaultCodeFormat { get; set; }
        public static string FreezeFrameType { get; set; }
        public static int FaultCodePacketLength { get; set; }
        public static int FaultCodeByteLength { get; set; }
        public static int FaultCodeOffset { get; set; }
        public static VAGLookup[] VagLookupMaster { get; set; }
    }
}
