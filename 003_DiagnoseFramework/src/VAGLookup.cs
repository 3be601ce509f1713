namespace DiagnoseFramework
{
    /// <summary>
    /// A text for a VAG measuring value type and its two data bytes.
    /// </summary>
    public struct VAGLookup
    {
        public byte type;
        public byte byte_1;
        public byte byte_2;
        public string description;
    }
}
