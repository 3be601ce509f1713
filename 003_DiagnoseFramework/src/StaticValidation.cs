using System;
using System.Xml.Serialization;
using System.Resources;
using Microsoft.Win32;



namespace DiagnoseFramework
{
    public static class StaticValidation
    {
        // Used to check, if the right interface device is connected in the chosen SW
        public static bool CheckCableToSoftware(string deviceType, int productId)
        {
            // Only the first character of deviceType is compared, ignoring case, so the rest of
            // the label does not matter. deviceType must be non-null and non-empty, or Substring
            // throws. Any productId other than 1, 2, 3 or 10 is rejected.
            if (productId == 1)
            {
                if (deviceType.Substring(0, 1).ToUpper() != "K") // if label is Ke1c (K (cable) or B (BMW))
                    return false;
                return true;
            }

            if (productId == 2)
            {
                if (deviceType.Substring(0, 1).ToUpper() != "B") // if label is Ks1c (K (cable) or B (BMW))
                    return false;
                return true;
            }

            if (productId == 10) // Inpa
            {
                if (deviceType.Substring(0, 1).ToUpper() != "P")
                    return false;
                return true;
            }

            if (productId == 3) // Ediabaslike (Moped, Bmws, Rheingold)
            {
                if (deviceType.Substring(0, 1).ToUpper() != "D") // if label is Ds1 (K (cable) or B (BMW))
                    return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the major number only. Use GetOSVersionMinor as well to tell apart versions that
        /// share a major number.
        /// </summary>
        public static int GetOSVersion()
        {
            return Environment.OSVersion.Version.Major;
        }

         public static int GetOSVersionMinor()
        {
            return Environment.OSVersion.Version.Minor;
        }
    }
}
