namespace DiagModel.Protocol
{
    /// <summary>
    /// Protocol names as a module's ProtocolConfig.Protocol carries them. Where the connector
    /// knows the protocol (VciMessage), the value is the connector's name for it; the others keep
    /// their own name.
    /// </summary>
    public static class Protocols
    {
        public const string KWP2000 = "KWP2000";
        public const string KWP2000_fast = "KWPFast";
        public const string KWP2000_BMW = "KWP2000_BMW";
        public const string KWP2000_DS2 = "KWP2000_DS2";
        public const string KWP2000_ecu = "KWP2000_ecu";
        public const string KWP2000_MB = "KWP2000_MB";
        public const string UDS = "UDS";
        public const string UDS_CAN = "UDS_CAN";
        public const string UDS_Part3 = "UDS_Part3";
        public const string TP20 = "TP20";
        public const string DS2 = "DS2";
        public const string ISO9141 = "ISO";
        public const string KW1281 = "KWP1281";
    }
}
