/*
 * Holds the settings that describe how fault codes are laid out and read for one configuration,
 * along with lookup tables keyed by uint fault identifiers. Every member is a plain get/set pair
 * with no validation or cross-checks. Keeping related fields consistent with each other, such as
 * the byte length, offset and packet length, is left to whoever fills them in.
 */
using System.Collections.Generic;

namespace DiagnoseFramework
{
	/// <summary>
	/// Class containing information about fault code configuration.
	/// </summary>
    public class FaultCodeConfig
    {
        private string faultCodeFormat;
        public string FaultCodeFormat
        {
            get { return faultCodeFormat; }
            set { faultCodeFormat = value; }
        }

        /// <summary>
        /// Accepts any int, including zero or negative values, and nothing here checks it against
        /// FaultCodeOffset or FaultCodePacketLength.
        /// </summary>
        private int faultCodeByteLength;
        public int FaultCodeByteLength
        {
            get { return faultCodeByteLength; }
            set { faultCodeByteLength = value; }
        }

        private int faultCodeOffset;
        public int FaultCodeOffset
        {
            get { return faultCodeOffset; }
            set { faultCodeOffset = value; }
        }

        private int faultCodePacketLength;
        public int FaultCodePacketLength
        {
            get { return faultCodePacketLength; }
            set { faultCodePacketLength = value; }
        }

        private int posistionFaultCount;
        public int PosistionFaultCount
        {
            get { return posistionFaultCount; }
            set { posistionFaultCount = value; }
        }

        private string protocol;
        public string Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        private string freezeFrameType;
        public string FreezeFrameType
        {
            get { return freezeFrameType; }
            set { freezeFrameType = value; }
        }

        /// <summary>
        /// SupportsFreezeFrames and FreezeFrameType are independent fields. Setting one does not
        /// change the other, and neither creates the freeze-frame tables.
        /// </summary>
        private bool supportsFreezeFrames;
        public bool SupportsFreezeFrames
        {
            get { return supportsFreezeFrames; }
            set { supportsFreezeFrames = value; }
        }

        private bool shadow;
        public bool Shadow
        {
            get { return shadow; }
            set { shadow = value; }
        }

        private bool displayPCode;
        public bool DisplayPCode
        {
            get { return displayPCode; }
            set { displayPCode = value; }
        }

        private bool switchEndian;
        public bool SwitchEndian
        {
            get { return switchEndian; }
            set { switchEndian = value; }
        }

        private FreezeFrameFormatting freezeFrameFormatting;
        public FreezeFrameFormatting FreezeFrameFormatting
        {
            get { return freezeFrameFormatting; }
            set { freezeFrameFormatting = value; }
        }

        /// <summary>
        /// Keys are uint fault identifiers. ControlModule fills PossibleFaultCodes from its
        /// faultCode elements; the freeze-frame dictionaries stay null until assigned.
        /// </summary>
        private Dictionary<uint, FaultCode> possibleFaultCodes = new Dictionary<uint, FaultCode>();
        /// <summary>
        /// FaultCode is a struct, so reading an entry through the indexer returns a copy. To change
        /// a stored entry, read it, edit the copy and assign it back under the same key; editing
        /// the copy alone leaves the dictionary unchanged. Add throws ArgumentException on a key
        /// that is already present, while the indexer setter overwrites it.
        /// </summary>
        public Dictionary<uint, FaultCode> PossibleFaultCodes
        {
            get { return possibleFaultCodes; }
            // Replaces the whole table and accepts null, in which case lookups through this
            // property then throw NullReferenceException.
            set { possibleFaultCodes = value; }
        }

        private Dictionary<uint, FreezeFrameFormula> freezeFrameFormulas;
        public Dictionary<uint, FreezeFrameFormula> FreezeFrameFormulas
        {
            get { return freezeFrameFormulas; }
            set { freezeFrameFormulas = value; }
        }

        private Dictionary<uint, FreezeFrameReferance> freezeFrameReferances;
        public Dictionary<uint, FreezeFrameReferance> FreezeFrameReferances
        {
            get { return freezeFrameReferances; }
            set { freezeFrameReferances = value; }
        }
    }
}
