namespace DiagnoseFramework
{
    /// <summary>
    /// One computed freeze-frame value.
    /// </summary>
    public struct FreezeFrameValue
    {
        public string descriptions;
        public string units;
        public string currentValue;
    }
}
