namespace DiagnoseFramework
{
    /// <summary>
    /// A simulated request and its reply.
    /// </summary>
    public struct Simulations
    {
        public byte[] request;
        public byte[] response;
        public ushort responseCANid;
        public ushort requestCANid;
        public string desc;
    }
}
