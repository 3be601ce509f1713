namespace DiagnoseFramework
{
    /// <summary>
    /// A coding block of the module: its index, seed/key needs, type, length, link and coding file.
    /// </summary>
    public struct CodingReferance
    {
        public byte codingIndex;
        public bool seedKeyRead;
        public bool seedKeyWrite;
        public string coding_type;
        public int code_length;
        public string URL;
        public string fileName;
    }
}
