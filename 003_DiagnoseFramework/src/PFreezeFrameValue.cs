namespace DiagnoseFramework
{
    /// <summary>
    /// One value of a fixed-layout freeze frame.
    /// </summary>
    public struct PFreezeFrameValue
    {
        public string descriptions;
        public string units;
        public string currentValue;
    }
}
