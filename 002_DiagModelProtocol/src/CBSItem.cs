namespace DiagModel.Protocol
{
    /// <summary>
    /// One condition based service item as a unit reports it: the raw frame, where it came from,
    /// the remaining distance, time and count, and how it is reset.
    /// </summary>
    public class CBSItem
    {
        public byte[] RawData { get; set; }
        public int FrameLength { get; set; }
        public byte DeviceAddress { get; set; }
        public byte CBSId { get; set; }
        public short RemainingDistace { get; set; }
        public byte TypeID { get; set; }
        public byte ServiceCount { get; set; }
        public byte RemainingPercent { get; set; }
        public byte ServiceMonth { get; set; }
        public byte ServiceYear { get; set; }
        public int ResetType { get; set; }
        public int BackupResetType { get; set; }
        public bool Display { get; set; }
        public bool DisplayDistance { get; set; }
        public bool TimeOnly { get; set; }
        public string Desc { get; set; }
    }
}
