namespace DiagnoseFramework
{
    /// <summary>
    /// A readiness flag: the request and the bit in the reply.
    /// </summary>
    public struct ReadyStatus
    {
        public byte[] RequestBlock;
        public short BytePos;
        public short BitPos;
        public short BlockId;
        public string TrueValue;
        public string FalseValue;
        public string Desc;
    }
}
