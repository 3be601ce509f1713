namespace DiagnoseFramework
{
    /// <summary>
    /// One live value of the module: how it is requested, where it sits in the reply and how the
    /// raw bytes become a reading. A class, because the refresh loops update the value in place.
    /// </summary>
    public class ActualValues
    {
        public int AVId { get; set; }
        public byte[] RequestBlock { get; set; }
        public int BytePos { get; set; }
        public int FormulaType { get; set; }
        public double DataA { get; set; }
        public double DataB { get; set; }
        public double DataC { get; set; }
        public double DataD { get; set; }
        public byte[] ByteStart { get; set; }
        public int Length { get; set; }
        public byte[] RawValue { get; set; }
        public string Units { get; set; }
        public int RoundingDigits { get; set; }
        public int BlockId { get; set; }
        public byte Mode { get; set; }
        public byte Mask { get; set; }
        public string DMEType { get; set; }
        public bool ProgrammingVoltage { get; set; }
        public int BitPos { get; set; }
        public string BitSet { get; set; }
        public string BitOff { get; set; }
        public string Desc { get; set; }
    }
}
