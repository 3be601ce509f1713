// Checksums of Siemens SDI flash files. The checksum rule (which areas are summed, how, and where
// the sums are stored) cannot be worked out from the code, so none is written: CheckSDIChecksums
// throws NotSupportedException, and SDI3/SDI4 files cannot be put into a client tune file.
using System;

namespace Flash
{
    public class FlashChecksumSiemens
    {
        public bool CheckSDIChecksums(byte[] fileData)
        {
            throw new NotSupportedException("The SDI checksum rule is not known");
        }
    }
}
