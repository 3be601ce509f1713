namespace DiagnoseFramework
{
    /// <summary>
    /// An information item: how to read and write it and how to format the reply.
    /// </summary>
    public struct Informations
    {
        public string format;
        public byte[] readCommand;
        public byte[] writeCommand;
        public short startPos;
        public short length;
        public string desc;
    }
}
