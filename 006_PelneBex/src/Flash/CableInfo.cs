/*
 * Plain settable holder for a cable's identifiers, firmware and two status flags, with no logic.
 */
namespace Flash
{
    /// <summary>The interface cable as Flash reports it.</summary>
    public class CableInfo
    {
        public string Type { get; set; }
        public string ProductCode { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public bool Validated { get; set; }
        public bool PoweredOn { get; set; }
    }
}
