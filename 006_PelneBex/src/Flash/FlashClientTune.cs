using System.Collections.Generic;

namespace Flash
{
    /// <summary>
    /// A tuner's file for one car: the customer's original read, the licence it was made under,
    /// and the data files to write (none for a changes-only file). Serialized and DES-encrypted.
    /// </summary>
    public class FlashClientTune
    {
        public FlashClientTune()
        {
            WriteFileNames = new string[0];
        }

        public string VIN { get; set; }
        public FlashLicenseInfo LicenseInfo { get; set; }
        public FlashReadData OrigFlashReadData { get; set; }
        public List<byte[]> WriteDataFiles { get; set; }
        public string[] WriteFileNames { get; set; }
        public bool ValidateVINatAlarm { get; set; }
        public bool RequireBatteryCharger { get; set; }
    }
}
