namespace DiagnoseFramework
{
    /// <summary>
    /// Scales a raw freeze-frame value: (raw * muliplier + adder) / divisor.
    /// </summary>
    public struct FreezeFrameFormula
    {
        public uint refID;
        public string dataType;
        public double adder;
        public double muliplier;
        public double divisor;
        public string units;
        public string description;
    }
}
