/*
 * Builds an in-memory coding layout from one XML description file in a single forward pass of an
 * XmlTextReader. The root element's attributes give the header values and the segment count, and
 * each CodingSegment element opens a segment whose value and checksum arrays are sized by its
 * count attributes. CodeValue, Option and CodingCheck elements are not nested by position in the
 * code: each one is attached to the most recently read parent through shared local arrays and
 * counters. So the file must list a segment before its values, a value before its options, and a
 * segment before its checks.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;

namespace DiagnoseFramework
{
    public class Coding 
    {
        /// <summary>
        /// Parses the whole file during construction; a malformed count, a missing parent element
        /// or more children than a count announced surfaces as an exception from here.
        /// </summary>
        public Coding(string fileName)
        {
            // Each array/counter pair is the current target for one child kind; a count attribute
            // replaces the array and resets its counter to zero, and each new child is written at
            // the counter and advances it.
            CodingSegment[] SegmentArr = new CodingSegment[] { };
            int segment = 0;
            CodeValue[] CodingCodeValue = new CodeValue[] { };
            int CV = 0;
            CodeValueOption[] CodeValueOptions = new CodeValueOption[] { };
            int CVoption = 0;
            CodingChecksum[] CodingChecksums = new CodingChecksum[] { };
            int Checksum = 0;
            // Last mask seen on any CodeValue, used to convert later Option values; it carries
            // over to a CodeValue that has no Mask attribute.
            string ReadCodeMask = String.Empty;
        
            XmlTextReader reader;
            
            //Load XML file
            if (StringFunctions.Right(fileName, 1) == ".")
            {
                // A name ending in a dot is passed to StringFunctions.GetEncryptedFile with ".xml"
                // and the reader reads its result; external resolution is turned off in both
                // branches.
                reader = new XmlTextReader(StringFunctions.GetEncryptedFile(fileName, ".xml")) { WhitespaceHandling = WhitespaceHandling.All, XmlResolver = null };
            }
            else
            {
                // Any other name is opened directly as a file stream.
                reader = new XmlTextReader(new FileStream(fileName, FileMode.Open)) { WhitespaceHandling = WhitespaceHandling.All, XmlResolver = null };
            }

            // Only element nodes are examined; text is pulled explicitly by ReadString inside the
            // CodeValue and Option branches.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName.Equals("BMWConfigFile"))
                    {
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                // Index is parsed as decimal, so it must lie between 0 and 255 or
                                // Convert throws.
                                if (reader.Name == "Index")
                                    this.Index = Convert.ToByte(reader.Value);

                                if (reader.Name == "MemoryFormat")
                                {
                                    this.MemoryFormat = reader.Value;
                                }

                                if (reader.Name == "Warning")
                                {
                                    this.Warning = reader.Value;
                                }
                                if (reader.Name == "SegmentCount")
                                {
                                    segment = 0;
                                    // The segment array is sized once here; without this attribute
                                    // the array stays empty and the first CodingSegment throws
                                    // IndexOutOfRangeException.
                                    this.SegmentCount = Convert.ToInt32(reader.Value);
                                    SegmentArr = new CodingSegment[this.SegmentCount];
                                }
                            }
                            // Returns the reader from its last attribute to the element, so the
                            // following LocalName checks and ReadString act on the element and not
                            // on an attribute.
                            reader.MoveToElement();
                        }
                    }
                    if (reader.LocalName.Equals("CodingSegment"))
                    {
                        CodingSegment code = new CodingSegment();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "BlockID")
                                    code.BlockID = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "WriteBlock")
                                    code.WriteBlock = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "AddressStart")
                                    code.AddressStart = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "AddressStop")
                                    code.AddressStop = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "CommandRead")
                                    code.CommandRead = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "CommandWrite")
                                    code.CommandWrite = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                if (reader.Name == "ValueCount")
                                {
                                    CV = 0;
                                    // ValueCount sizes a fresh CodeValue array for this segment
                                    // and restarts the value counter.
                                    code.ValueCount = Convert.ToInt32(reader.Value);
                                    CodingCodeValue = new CodeValue[code.ValueCount];
                                }
                                if (reader.Name == "CheckCount")
                                {
                                    Checksum = 0;
                                    // CheckCount does the same for this segment's checksum array;
                                    // if a segment has no CheckCount, its CodingCheck elements
                                    // land in the previous array.
                                    CodingChecksums = new CodingChecksum[Convert.ToInt32(reader.Value)];
                                }
                            }
                            reader.MoveToElement();
                        }
                        // A segment is stored before its children are read, so later branches can
                        // reach it as SegmentArr[segment - 1].
                        SegmentArr[segment] = code;
                        // Reassigning the same array reference keeps CodeSegments current while
                        // later elements fill in the segment objects.
                        this.CodeSegments = SegmentArr;
                        segment++;
                    }
                    if (reader.LocalName.Equals("CodeValue"))
                    {
                        CodeValue codevalue = new CodeValue();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "Mask")
                                {
                                    codevalue.Mask = reader.Value;
                                    // Both the mask text and its byte form are kept; the bytes
                                    // come from the StringFunctions mask converter.
                                    codevalue.MaskBytes = StringFunctions.ConvertBMWMask(reader.Value);
                                    ReadCodeMask = codevalue.Mask;
                                }
                                if (reader.Name == "Format")
                                    codevalue.Format = reader.Value;
                                if (reader.Name == "CodingType")
                                    codevalue.CodingType = reader.Value;
                                if (reader.Name == "Position")
                                {
                                    // Position is read as hexadecimal, so "1A" becomes byte 26.
                                    codevalue.BytePosition = Convert.ToByte(reader.Value, 16);
                                }
                                if (reader.Name == "OptionCount")
                                {
                                    CVoption = 0;
                                    // A CodeValue without OptionCount keeps the previous option
                                    // array and counter, so its options continue after the earlier
                                    // value's.
                                    CodeValueOptions = new CodeValueOption[Convert.ToInt32(reader.Value)];
                                }
                            }
                            reader.MoveToElement();
                        }
                        // ReadString collects the element's text content; newlines are stripped
                        // and the result trimmed to form the description.
                        codevalue.CodeDescription = reader.ReadString().Replace("\n", string.Empty).Trim();
                        // Fails with IndexOutOfRangeException when a segment holds more CodeValue
                        // elements than its ValueCount.
                        CodingCodeValue[CV] = codevalue;
                        CV++;
                    }
                    if (reader.LocalName.Equals("Option"))
                    {
                        CodeValueOption option = new CodeValueOption();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "Value")
                                {
                                    option.StrOptionValue = reader.Value;
                                    // The option value is converted in the context of the last
                                    // mask read, which is why ReadCodeMask outlives its CodeValue.
                                    option.OptionValue = StringFunctions.ConvertOptionValue(option.StrOptionValue, ReadCodeMask);
                                }
                            }
                            reader.MoveToElement();
                        }
                        option.Description = reader.ReadString();
                        // Options fill the array created by the latest OptionCount; an Option
                        // before any CodeValue makes CV - 1 equal -1 and throws.
                        CodeValueOptions[CVoption] = option;
                        CVoption++;
                        CodingCodeValue[CV - 1].CodeValueOptions = CodeValueOptions;
                        // A segment's CodeValues property is set only here, so a value array
                        // reaches its segment only once at least one Option has been read after
                        // it.
                        SegmentArr[segment - 1].CodeValues = CodingCodeValue;
                        this.CodeSegments = SegmentArr;
                    }
                    if (reader.LocalName.Equals("CodingCheck"))
                    {
                        CodingChecksum checksum = new CodingChecksum();
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "BlockID")
                                {
                                    checksum.BlockID = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                }
                                if (reader.Name == "WriteBlock")
                                {
                                    checksum.BlockID = StringFunctions.ConvertXMLStringToBytes(reader.Value);
                                }
                                if (reader.Name == "SubBlockStart")
                                {
                                    // Sub-block bounds and the checksum position are hexadecimal
                                    // bytes, so "FF" gives 255 and anything above that throws
                                    // OverflowException.
                                    checksum.RangeStart = Convert.ToByte(reader.Value, 16);
                                }
                                if (reader.Name == "SubBlockStop")
                                {
                                    checksum.RangeStop = Convert.ToByte(reader.Value, 16);
                                }
                                if (reader.Name == "ChecksumPosition")
                                {
                                    checksum.ChecksumPosition = Convert.ToByte(reader.Value, 16);
                                }
                                if (reader.Name == "ChecksumType")
                                {
                                    checksum.ChecksumType = reader.Value;
                                }

                            }
                            reader.MoveToElement();
                        }
                        // Checks go into the array from the latest CheckCount and are attached to
                        // the most recent segment each time one is added.
                        CodingChecksums[Checksum] = checksum;
                        SegmentArr[segment - 1].CodingChecksums = CodingChecksums;
                        Checksum++;
                    }
                }
            }
            // The reader is closed only after the loop finishes normally.
            reader.Close();
        }

        #region Fields
        /// <summary>
        /// Backing fields for the header properties below; warning, memory format, segment count
        /// and index come from the root element's attributes.
        /// </summary>
        string warning;
        string memoryformat;
        int segmentCount;
        byte index;
        string filename;
        #endregion
        #region Dynamic Properties
        public string Warning
        {
            get { return warning; }
            set { warning = value; }
        }

        /// <summary>
        /// Holds the same array the constructor fills, including segments whose slots were never
        /// reached if fewer CodingSegment elements appear than SegmentCount.
        /// </summary>
        public CodingSegment[] CodeSegments { get; set; }
        
        public int SegmentCount
        {
            get { return segmentCount; }
            set { segmentCount = value; }
        }

        public string FileName
        {
            get { return filename; }
            set { filename = value; }
        }

        public string MemoryFormat
        {
            get { return memoryformat; }
            set { memoryformat = value; }
        }


        public byte Index
        {
            get { return index; }
            set { index = value; }
        }   
        #endregion
    }
    /// <summary>
    /// One checksum rule read from a CodingCheck element: the block it applies to, a hex byte
    /// range, the byte position where the result goes, and the checksum type as text.
    /// </summary>
    public class CodingChecksum
    {
        public byte[] BlockID { get; set; }

        public byte RangeStart { get; set; }

        public byte RangeStop { get; set; }

        public string ChecksumType { get; set; }

        public byte ChecksumPosition { get; set; }
    }
    /// <summary>
    /// One addressable block of coding data; the constructor sets its addresses, commands, block
    /// identifiers and value count and attaches its value and checksum arrays, but does not set
    /// ModuleDataRead or ModuleDataWrite.
    /// </summary>
    public class CodingSegment
    {
        public CodingChecksum[] CodingChecksums { get; set; }

        public CodeValue[] CodeValues { get; set; }

        public byte[] ModuleDataWrite { get; set; }

        public byte[] ModuleDataRead { get; set; }

        public int ValueCount { get; set; }

        public byte[] CommandWrite { get; set; }

        public byte[] CommandRead { get; set; }

        public byte[] AddressStop { get; set; }

        public byte[] AddressStart { get; set; }

        public byte[] WriteBlock { get; set; }

        public byte[] BlockID { get; set; }

    }
}
