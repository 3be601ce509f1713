namespace DiagnoseFramework
{
    /// <summary>
    /// How freeze frames are requested and where their parts sit in the reply.
    /// </summary>
    public struct FreezeFrameFormatting
    {
        public byte[] readCommand;
        public byte faultCodePostion;
        public byte countPosition;
        public byte pCodePosition;
        public double milageMultiplier;
        public FreezeFramePosition[] freezeFramePositions;
    }
}
