using System.IO;

namespace Flash
{
    /// <summary>
    /// Records the licence file a client file was made under: its name and contents, and the car it
    /// was given for. It decides nothing; the licence is not checked here.
    /// </summary>
    public class FlashLicenseInfo
    {
        public FlashLicenseInfo()
        {
        }

        public FlashLicenseInfo(string clientFilePath, FlashReadData flashReadData)
        {
            LicenseFile = Path.GetFileName(clientFilePath);
            LicenseData = File.ReadAllBytes(clientFilePath);
            VIN = flashReadData.VIN;
            ModuleId = flashReadData.ModuleId;
        }

        public string LicenseFile { get; set; }
        public byte[] LicenseData { get; set; }
        public string VIN { get; set; }
        public string ModuleId { get; set; }
    }
}
