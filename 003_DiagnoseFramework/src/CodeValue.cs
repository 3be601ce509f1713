/*
 * Plain data holders for one coded value and the options it can take; Coding's reader fills the
 * mask, format, type, hex byte position, description and options from the file, while the
 * remaining properties stay at their defaults there.
 */
namespace DiagnoseFramework
{
    public class CodeValue
    {
        public CodeValueOption[] CodeValueOptions { get; set; }

        public int CodingSegmentReferance { get; set; }

        public string CurrentSelection { get; set; }
        public int OptionCount { get; set; }

        public bool SupportsCustomEntry { get; set; }

        public string CodingType { get; set; }
        public byte[] MaskBytes { get; set; }
        public string Mask { get; set; }
        public string Format { get; set; }
        public byte BytePosition { get; set; }
        public string CodeDescription { get; set; }
    }
    public class CodeValueOption
    {
        public string Description { get; set; }
        public byte[] OptionValue { get; set; }
        public string StrOptionValue { get; set; }
    }
}
