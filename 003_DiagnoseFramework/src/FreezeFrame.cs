namespace DiagnoseFramework
{
    /// <summary>
    /// The environment data stored with a fault code.
    /// </summary>
    public struct FreezeFrame
    {
        public uint faultCode;
        public int milage;
        public FreezeFrameValue[] freezeFrameValues;
    }
}
