namespace DiagnoseFramework
{
    /// <summary>
    /// A fixed-layout freeze frame.
    /// </summary>
    public struct PFreezeFrame
    {
        public PFreezeFrameValue[] freezeFrameValues;
    }
}
