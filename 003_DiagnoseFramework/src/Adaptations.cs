namespace DiagnoseFramework
{
    /// <summary>
    /// One adaptation channel and its description.
    /// </summary>
    public struct Adaptations
    {
        public int Channel;
        public string ChannelDescription;
    }
}
