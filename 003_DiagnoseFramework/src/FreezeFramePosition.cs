namespace DiagnoseFramework
{
    /// <summary>
    /// Byte positions of the mileage and the four values of one freeze frame in the reply.
    /// </summary>
    public struct FreezeFramePosition
    {
        public byte milage;
        public byte val1;
        public byte val2;
        public byte val3;
        public byte val4;
    }
}
