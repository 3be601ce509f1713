/*
 * Reads identification and information data from one vehicle control module through a vehicle
 * connector and turns the reply bytes into string tables. RequestIdentification and
 * RequestInformation take the protocol name from the module's ProtocolConfig and, together with
 * ModuleID and FaultCodeFormat, pick one builder. That builder sends fixed or configured commands
 * through SendRead and decodes fields at fixed offsets or through the shared format dispatcher.
 * Identification tables put labels in row 0 and values in row 1; information tables hold one entry
 * per row, and RequestInformationTable turns those into a DataTable. Many builders write results
 * back into the shared control module, such as CurrentVIN, VinValid, CodingIndex, the part number
 * and the indices. The engine-type probe, the VIN search and module discovery rewrite
 * ProtocolConfig or replace the module, so they change what later calls on the same instance send.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Threading;
using DiagnoseFramework;
using NLog;

namespace DiagModel.Protocol
{
    /// <summary>
    /// One instance serves one control module and one connector, both given to the constructor.
    /// Apart from those it keeps only the blocks stored by PopulateInitialResults, so call order
    /// matters. Those blocks must be stored before RequestIdentification runs for the protocol that
    /// decodes them, and a later call to PopulateInitialResults replaces them.
    /// </summary>
    public class ProcessIdentification : IIdentification
    {
        /// <summary>
        /// Supplies the protocol settings, ModuleID, FaultCodeFormat, connect commands and the
        /// Informations list that drive every builder; builders also write decoded values back into
        /// it. The VIN search near the end replaces this reference with a module loaded from a
        /// file, and every later call on this instance then uses that module.
        /// </summary>
        private IControlModule controlModule;
        /// <summary>
        /// Every request goes through SendRead on this connector. One builder also makes an extra
        /// Read, and the probing methods call SetProtocolConfig, Initialize, Disconnect and module
        /// discovery on it.
        /// </summary>
        private IVehicleConnector vc;
        /// <summary>
        /// Filled by PopulateInitialResults and read only by the builder for the first protocol
        /// branch of RequestIdentification, which decodes at most the first five blocks.
        /// </summary>
        private List<byte[]> initalResults = new List<byte[]>();
        //Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stores both references; no request is sent until one of the public methods runs.
        /// </summary>
        public ProcessIdentification(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            this.controlModule = controlModule;
            this.vc = vehicleConnector;
        }

        public void PopulateInitialResults(List<byte[]> initialData)
        {
            // A fresh list is made so the caller's list object is not kept. Only the array
            // references are copied, so the byte arrays themselves are shared with the caller. A
            // null argument throws when the loop enumerates it, after the old blocks have already
            // been discarded.
            this.initalResults = new List<byte[]>();
            foreach (byte[] result in initialData)
            {
                this.initalResults.Add(result);
            }
        }

        public string[,] RequestIdentification()
        {
            // Stays 0×0 when no branch matches the protocol. GetUpperBound(1) is then -1, so the
            // VIN search below does nothing and the caller receives an empty table.
            string[,] returnResults = new string[0, 0];
            byte[] results;
            string protocol = this.controlModule.ProtocolConfig.Protocol;

            // This branch sends nothing; it decodes the blocks stored earlier by
            // PopulateInitialResults.
            if (protocol == k.bi(1365819973))
            {
                returnResults = this.PorscheOldSSG();
            }
            else if (protocol == k.bi(1365820023))
            {
                // Within this protocol, one fault-code format selects the reader that assembles a
                // long block of at least 42 bytes. Every other format goes to the dispatcher that
                // chooses among the short two-read builders.
                if (this.controlModule.FaultCodeFormat == k.bi(1365820123))
                {
                    returnResults = this.ProcessIdentificationPorschePCM05Catch();
                }
                else
                {
                    returnResults = this.ProcessIdentificationPorscheCOM05Pre();
                }
            }
            else if (protocol == k.bi(1365819943))
            {
                returnResults = this.DetermineUdsIdentification();
            }
            else if (protocol == k.bi(1365825010) || protocol == k.bi(1365819964))
            {
                // One read is made with the first connect command, so CommandConnect must hold at
                // least one entry or the index throws. ModuleID is tested before any fault-code
                // format, so a module with the matching ID always gets the long-reply decoder,
                // whatever its format.
                results = this.vc.SendRead(this.controlModule.CommandConnect[0].command);

                if (this.controlModule.ModuleID == k.bi(1365825023))
                {
                    returnResults = this.MBUDSSpecialInformationsEx(results);
                }
                else if (this.controlModule.FaultCodeFormat == k.bi(1365821487))
                {
                    returnResults = this.DetermineSpecialVDSOBD(results);
                }
                // The first check that matches decides the table; the generic decoder is the
                // fallback.
                else if (this.controlModule.FaultCodeFormat == k.bi(1365821501))
                {
                    returnResults = this.DetermineSpecialVDSOBD(results);
                }
                else
                {
                    returnResults = this.DetermineSpecialModule(results);
                }
            }
            else if (protocol == k.bi(1365819987))
            {
                // The reply goes to the decoder that picks its byte layout from byte 1 of the
                // reply itself.
                byte[] blockOne = this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                StringFunctions.ConvertBytesToHexString(blockOne);
                returnResults = this.DetermineSpecialModuleEx(blockOne);
            }
            else if (protocol == k.bi(1365819954))
            {
                results = this.vc.SendRead(this.controlModule.CommandConnect[0].command);

                if (this.controlModule.ModuleID == k.bi(1365825023))
                {
                    returnResults = this.MBUDSSpecialInformationsEx(results);
                }
                else if (this.controlModule.FaultCodeFormat == k.bi(1365821487))
                {
                    returnResults = this.DetermineSpecialVDSOBD(results);
                }
                // As in the branch above, the first check that matches decides the table.
                else if (this.controlModule.FaultCodeFormat == k.bi(1365821501))
                {
                    returnResults = this.DetermineSpecialVDSOBD(results);
                }
                else
                {
                    returnResults = this.DetermineSpecialModule(results);
                }
            }
            else if (protocol == k.bi(1365819914))
            {
                // This protocol has no per-module choice: the reply always goes to the generic
                // decoder, which needs more than 28 bytes to fill its values.
                results = this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                returnResults = this.DetermineSpecialModule(results);
            }
            else if (protocol == k.bi(1365820638))
            {
                // The builder copies ten ASCII characters from offset 1 of this reply as its only
                // value.
                results = this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                returnResults = this.Porsche955Engine(results);
            }
            else if (protocol == k.bi(1365820155) || protocol == k.bi(1365820132))
            {
                // Both protocol names share the identifier reader, which sends its own requests,
                // so no connect command is sent here.
                returnResults = this.DetermineMercedes169And245Info();
            }
            else if (protocol == k.bi(1365820100))
            {
                returnResults = this.PorscheCOM2005ECUGroup();
            }
            else if (protocol == k.bi(1365820145))
            {
                // This path chooses between the part-group reader and the identifier reader by
                // fault-code format.
                returnResults = this.PorscheCOM2005GetFaultMemoryPRE42();
            }
            else if (protocol == k.bi(1365819929))
            {
                returnResults = this.PorscheCOM2005FA2();
            }

            // GetUpperBound(1) is the last column index, so the last column is never searched; the
            // builders size their tables with spare trailing columns. Example: a 2×7 table has
            // upper bound 6, so columns 0 to 5 are searched.
            for (int i = 0; i < returnResults.GetUpperBound(1); i++)
            {
                // Only the first column whose label equals the VIN key updates the module; break
                // stops there even if a later column carries the same label.
                if (returnResults[0, i] == k.bi(1365824971))
                {
                    // Get the new VIN
                    this.controlModule.CurrentVIN = returnResults[1, i].Right(7);
                    // VinValid is recomputed from the CurrentVIN just stored, not from the full
                    // table cell.
                    this.controlModule.VinValid = StringFunctions.ValidateVIN(this.controlModule.CurrentVIN);
                    break;
                }
            }

            return returnResults;
        }

        #region PorscheXXXGetInformations

        /// <summary>
        /// Unlike RequestIdentification, every branch here builds an N×2 table: one row per entry,
        /// with the label in column 0 and the value in column 1. RequestInformationTable depends on
        /// that layout.
        /// </summary>
        public string[,] RequestInformation()
        {
            // As in RequestIdentification, a protocol that matches no branch leaves a 0×0 table.
            // RequestInformationTable then sees upper bound -1 and returns an empty DataTable that
            // still has its two columns.
            string[,] returnResults = new string[0, 0];
            byte[] results;
            string protocol = this.controlModule.ProtocolConfig.Protocol;

            if (protocol == k.bi(1365820023))
            {
                // The first connect command is sent and its reply discarded before the configured
                // reads; the last branch does the same.
                this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                returnResults = this.PorscheGetInformationsWithVin();
            }
            else if (protocol == k.bi(1365819964))
            {
                // Two protocols share the plain configured reader, which formats each reply
                // without stripping a header.
                returnResults = this.PorscheGetInformations();
            }
            else if (protocol == k.bi(1365819987))
            {
                // This reader also updates CurrentVIN from the entry whose label equals the VIN
                // key.
                returnResults = this.PorscheGetInformationsFordHack();
            }
            else if (protocol == k.bi(1365819954))
            {
                returnResults = this.PorscheGetInformations();
            }
            else if (protocol == k.bi(1365819914))
            {
                results = this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                // DetermineSpecialModule gives labels in row 0 and values in row 1; each becomes
                // a row here, with a spare last row as the N×2 builders leave.
                string[,] special = this.DetermineSpecialModule(results);
                // Example: the generic decoder returns 2×11, so this table is 12×2 with rows 0 to
                // 10 filled and row 11 null. If the reply was 28 bytes or fewer, the decoder's
                // values are null, and RequestInformationTable drops every row.
                returnResults = new string[special.GetLength(1) + 1, 2];
                for (int i = 0; i < special.GetLength(1); i++)
                {
                    returnResults[i, 0] = special[0, i];
                    returnResults[i, 1] = special[1, i];
                }
            }
            else if (protocol == k.bi(1365819929) || protocol == k.bi(1365819943) || protocol == k.bi(1365820132))
            {
                // Three protocols use the reader that strips each reply with
                // RemoveResponseHeaderUDS2 before formatting. Unlike the last branch, this one
                // sends no connect command first.
                returnResults = this.MercedesInformations();
            }
            else if (protocol == k.bi(1365820155) || protocol == k.bi(1365820100) || protocol == k.bi(1365820145))
            {
                this.vc.SendRead(this.controlModule.CommandConnect[0].command);
                // This reader differs from the one above only in stripping each reply with
                // RemoveResponseHeader2Byte.
                returnResults = this.PorscheInformationsCMM05();
            }

            return returnResults;
        }

        /// <summary>
        /// Runs the secure access exchange through a new ProcessSecureAccess built on this
        /// instance's module and connector. The configured readers call it before their reads when
        /// InformationSeedKeyRequired is set.
        /// </summary>
        private void PorscheInformationsSeedKey(string seedKey)
        {
            new ProcessSecureAccess(this.controlModule, this.vc).SecureAccess();
        }

        /// <summary>
        /// Both columns hold strings, and the invariant locale keeps the table's string comparisons
        /// independent of the machine culture.
        /// </summary>
        public DataTable RequestInformationTable()
        {
            string[,] results = this.RequestInformation();
            DataTable informationTable = new DataTable();
            informationTable.Locale = CultureInfo.InvariantCulture;
            informationTable.Columns.Add(k.bi(1365824981), typeof(string));
            informationTable.Columns.Add(k.bi(1365824935), typeof(string));

            // GetUpperBound(0) is the last row index, so the spare last row that the readers leave
            // is never visited.
            for (int i = 0; i < results.GetUpperBound(0); i++)
            {
                // Rows with a null or empty value are dropped: the leading blank row, spare rows,
                // failed reads and entries added with an empty value all disappear. Example: a 5×2
                // table with rows 1 and 3 filled visits rows 0 to 3 and yields a two-row
                // DataTable.
                if (results[i, 1] != null && results[i, 1].Length > 0)
                {
                    informationTable.Rows.Add(results[i, 0], results[i, 1]);
                }
            }

            return informationTable;
        }

        /// <summary>
        /// The table has Informations.Length + 2 rows. Entries fill rows 1 to N in list order, and
        /// row 0 and the last row stay null. Each entry sends its own command, and the raw reply,
        /// header included, goes to the formatter with the entry's offset, length and format.
        /// Example: three entries give a 5×2 table with rows 1 to 3 filled.
        /// </summary>
        private string[,] PorscheGetInformations()
        {
            string[,] returnResults = new string[this.controlModule.Informations.Length + 2, 2];
            int i = 1;
            foreach (Informations info in this.controlModule.Informations)
            {
                returnResults[i, 0] = info.desc;
                byte[] results = this.vc.SendRead(info.readCommand);
                returnResults[i, 1] = this.FormatInformationStrings(results, info.startPos, info.length, info.format);
                i += 1;
            }

            return returnResults;
        }

        /// <summary>
        /// Same layout and reads as the plain reader. In addition, an entry whose label exactly
        /// equals the VIN key updates CurrentVIN, without recomputing VinValid. There is no break,
        /// so if several entries match, the last one wins.
        /// </summary>
        private string[,] PorscheGetInformationsFordHack()
        {
            string[,] returnResults = new string[this.controlModule.Informations.Length + 2, 2];
            int i = 1;
            foreach (Informations info in this.controlModule.Informations)
            {
                returnResults[i, 0] = info.desc;
                byte[] results = this.vc.SendRead(info.readCommand);
                returnResults[i, 1] = this.FormatInformationStrings(results, info.startPos, info.length, info.format);

                // Get the new VIN
                if (info.desc == k.bi(1365824971))
                {
                    string vinString = returnResults[i, 1];

                    // A value of seven characters or fewer is stored whole; only longer values go
                    // through Right(7).
                    if (vinString.Length > 7)
                    {
                        this.controlModule.CurrentVIN = vinString.Right(7);
                    }
                    else
                    {
                        this.controlModule.CurrentVIN = vinString;
                    }
                }

                i += 1;
            }

            return returnResults;
        }

        /// <summary>
        /// Only the first byte is decoded. Its top bit picks one of two prefixes, and its low seven
        /// bits are appended as a decimal number. Example: 0x85 has bit 128 set, so the first
        /// prefix is followed by 5; 0x05 gives the second prefix and 5. An empty reply gives an
        /// empty string.
        /// </summary>
        private string FormatKwp1281Fault(byte[] results)
        {
            string strFault = string.Empty;
            if (results.Length > 0)
            {
                if ((results[0] & 128) != 0)
                {
                    strFault = k.bi(1365824947);
                }
                else
                {
                    strFault = k.bi(1365824955);
                }

                int intFaultCode = results[0] & 127;
                strFault = strFault + Convert.ToString(intFaultCode);
            }

            return strFault;
        }

        /// <summary>
        /// The format name is compared against a fixed list in order, and the first match decides
        /// the decoding; an unknown format returns an empty string. Only the formats that take an
        /// offset use startPos and length; the others read the whole reply or fixed indices.
        /// </summary>
        private string FormatInformationStrings(byte[] results, int startPos, int length, string type)
        {
            // Any exception from a decoder, for example an index past the end of a short reply, is
            // swallowed and the method returns an empty string. Callers therefore see a failed
            // decode as an empty value, never as an exception.
            try
            {
                if (type == k.bi(1365824899))
                {
                    return this.FormatKwp1281Fault(results);
                }

                if (type == k.bi(1365824915))
                {
                    return StringFunctions.ResultsToBCD(results);
                }

                if (type == k.bi(1365824925))
                {
                    return StringFunctions.FormatDateString(StringFunctions.ResultsToBCD(results));
                }

                if (type == k.bi(1365826155))
                {
                    // Bytes 2, 1 and 0 are converted in that reverse order and joined by the same
                    // separator. A reply shorter than three bytes throws and ends as an empty
                    // string.
                    return StringFunctions.ConvertByteToBCD(results[2]) + k.bi(1365826367) + StringFunctions.ConvertByteToBCD(results[1]) + k.bi(1365826367) + StringFunctions.ConvertByteToBCD(results[0]);
                }

                if (type == k.bi(1365826169))
                {
                    return Calcs.CalcSDIOverRev(results);
                }

                if (type == k.bi(1365826120))
                {
                    return Calcs.CalcPorscheCountry(results);
                }

                if (type == k.bi(1365826143))
                {
                    // Of the Calcs formats, only this one receives startPos and length.
                    return Calcs.CalcPorscheOverRev(results, startPos, length);
                }

                if (type == k.bi(1365826094))
                {
                    // Two bytes at startPos are read in the machine's byte order and divided by
                    // ten, and Convert.ToString uses the current culture's decimal separator.
                    // Example: bytes 0x0F 0x00 on a little-endian machine give 15, shown as 1.5.
                    return Convert.ToString(BitConverter.ToUInt16(results, startPos) / 10d);
                }

                if (type == k.bi(1365826051))
                {
                    return Calcs.CalcSDIOperatingHours(results);
                }

                if (type == k.bi(1365826075))
                {
                    return Calcs.CalcSDIOdometer(results);
                }

                if (type == k.bi(1365826285))
                {
                    return Calcs.CalcOdometer3Byte(results);
                }

                if (type == k.bi(1365826242))
                {
                    return StringFunctions.ConvertBytesToVin(results, startPos, length);
                }

                if (type == k.bi(1365826257))
                {
                    return StringFunctions.ConvertBytesPartToString(results, startPos, length);
                }

                if (type == k.bi(1365826208))
                {
                    return StringFunctions.ConvertBytesToDistance(results, startPos, length);
                }

                if (type == k.bi(1365826227))
                {
                    return StringFunctions.RemoveGarbageChars(StringFunctions.ConvertBytesToAsciiString(results, startPos, length));
                }

                // These two formats ignore startPos and length and decode the whole reply as ASCII
                // text.
                if (type == k.bi(1365826239) || type == k.bi(1365826193))
                {
                    return StringFunctions.RemoveGarbageChars(StringFunctions.ConvertBytesToAsciiString(results, 0, results.Length));
                }

                if (type == k.bi(1365826402))
                {
                    return Calcs.CalcPorscheOrderNum(results);
                }

                if (type == k.bi(1365826424))
                {
                    return StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(results));
                }

                if (type == k.bi(1365826383))
                {
                    // The two bytes at startPos are read with BitConverter, passed through
                    // SwitchEndianUInt16 and printed with the invariant culture.
                    return StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(results, startPos)).ToString(CultureInfo.InvariantCulture);
                }

                if (type == k.bi(1365826392))
                {
                    // Three bytes are needed from startPos on. Example: startPos 4 needs at least
                    // seven bytes; a six-byte reply returns an empty string instead of throwing.
                    if (startPos + 3 > results.Length)
                    {
                        return string.Empty;
                    }

                    byte[] mileageBytes = new byte[3];
                    for (int i = 0; i < 3; i++)
                    {
                        mileageBytes[i] = results[i + startPos];
                    }

                    // The three copied bytes go to ConvertBytestoUint with its flag set to true,
                    // and the number is printed with the invariant culture.
                    UInt32 intMile = StringFunctions.ConvertBytestoUint(mileageBytes, true);
                    return intMile.ToString(CultureInfo.InvariantCulture);
                }

                if (type == k.bi(1365826343))
                {
                    if (results.Length > 1)
                    {
                        // Byte 2 selects one of eighteen fixed texts, for the values 0 to 16 and
                        // 128; any other value is shown as its hex text followed by a fixed
                        // suffix. A reply of one byte or none skips the switch and returns an
                        // empty string.
                        switch (results[2])
                        {
                            case 0:
                                return k.bi(1365826311);
                            case 1:
                                return k.bi(1365826532);
                            case 2:
                                return k.bi(1365826499);
                            case 3:
                                return k.bi(1365826519);
                            case 4:
                                return k.bi(1365826473);
                            case 5:
                                return k.bi(1365826493);
                            case 6:
                                return k.bi(1365825603);
                            case 7:
                                return k.bi(1365825545);
                            case 8:
                                return k.bi(1365825774);
                            case 9:
                                return k.bi(1365825749);
                            case 10:
                                return k.bi(1365825665);
                            case 11:
                                return k.bi(1365825899);
                            case 12:
                                return k.bi(1365825827);
                            case 13:
                                return k.bi(1365825803);
                            case 14:
                                return k.bi(1365826032);
                            case 15:
                                return k.bi(1365825959);
                            case 16:
                                return k.bi(1365825938);
                            case 128:
                                return k.bi(1365827182);
                            default:
                                return StringFunctions.ConvertByteToHexString(results[2]) + k.bi(1365827152);
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// The module ID is tested first, then the fault-code formats in order, then a second
        /// module ID. A module matching the first ID therefore never reaches the format tests, and
        /// the second ID only counts when no format matched. Three formats and the second ID share
        /// the same two-read builder, and anything unmatched falls back to the two-read fault
        /// memory reader.
        /// </summary>
        private string[,] ProcessIdentificationPorscheCOM05Pre()
        {
            if (this.controlModule.ModuleID == k.bi(1365820069))
            {
                return this.PorscheGetCOM2HardwareInformation();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365820078))
            {
                return this.ProcessPorscheGetInformations();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365827122))
            {
                return this.PorscheGetBarCode();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365820042))
            {
                return this.PorscheGetFaultMemory();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365821671))
            {
                return this.ProcessPorscheGetInformations();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365821618))
            {
                return this.ProcessPorscheGetInformations();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365821469))
            {
                return this.PorscheGetFaultMemoryCOMGroupJune2007();
            }

            if (this.controlModule.FaultCodeFormat == k.bi(1365821603))
            {
                return this.PorscheGetFaultMemoryCOM2ECUInfo();
            }

            if (this.controlModule.ModuleID == k.bi(1365827079))
            {
                return this.ProcessPorscheGetInformations();
            }

            return this.PorscheGetFaultMemory();
        }

        /// <summary>
        /// The table has one column per stored block plus two. Column 0 is blank, and columns 1 to
        /// 5 take the first five blocks as ASCII text, so further blocks are ignored and unused
        /// columns stay null. Example: three blocks give a 2×5 table with columns 1 to 3 filled and
        /// column 4 null; with no blocks the table is 2×2 with only column 0 set.
        /// </summary>
        private string[,] PorscheOldSSG()
        {
            int columnCount = this.initalResults.Count;
            string[,] returnresult = new string[2, columnCount + 2];
            returnresult[0, 0] = string.Empty;
            returnresult[1, 0] = string.Empty;

            // Check that we have some results
            if (columnCount > 0)
            {
                string tempDataString = StringFunctions.ConvertBytesToAsciiString(this.initalResults[0], 0, this.initalResults[0].Length);

                returnresult[0, 1] = k.bi(1365827089);
                returnresult[1, 1] = tempDataString;
                // Only for message address 16, three characters starting at the first occurrence
                // of the marker are stored in the shared static DME type. Without the marker the
                // DME type is left as it is.
                if (this.controlModule.ProtocolConfig.MessageAddress == 16 && tempDataString.IndexOf(k.bi(1365827304), StringComparison.Ordinal) >= 0)
                {
                    ControlModule.Kwp1281DmeType = tempDataString.Substring(tempDataString.IndexOf(k.bi(1365827304), StringComparison.Ordinal), 3);
                }
            }

            if (columnCount > 1)
            {
                returnresult[0, 2] = AnlaufString.eg();
                returnresult[1, 2] = StringFunctions.ConvertBytesToAsciiString(this.initalResults[1], 0, this.initalResults[1].Length);
            }

            if (columnCount > 2)
            {
                returnresult[0, 3] = AnlaufString.eh();
                returnresult[1, 3] = StringFunctions.ConvertBytesToAsciiString(this.initalResults[2], 0, this.initalResults[2].Length);
            }

            if (columnCount > 3)
            {
                returnresult[0, 4] = AnlaufString.ei();
                returnresult[1, 4] = StringFunctions.ConvertBytesToAsciiString(this.initalResults[3], 0, this.initalResults[3].Length);
            }

            if (columnCount > 4)
            {
                returnresult[0, 5] = AnlaufString.ej();
                returnresult[1, 5] = StringFunctions.ConvertBytesToAsciiString(this.initalResults[4], 0, this.initalResults[4].Length);
            }

            return returnresult;
        }

        private string[,] ProcessPorscheGetInformations()
        {
            // Column 0 stays blank, columns 1 and 2 hold the two values and column 3 is spare. One
            // two-byte command buffer is reused: byte 1 is 145 for the first read and is then set
            // to 149 for the second.
            string[,] returnResults = new string[2, 4];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.gq();
            byte[] command = new byte[] { 26, 145 };
            byte[] results = this.vc.SendRead(command);
            // The stripped copy is what gets decoded, but the test below looks at byte 0 of the
            // raw reply: 127 gives an empty value, and an empty reply leaves the cell null.
            byte[] readResults = StringFunctions.RemoveResponseHeaderAndAckKwp2000(results);

            if (results.Length > 0)
            {
                if (results[0] != 127)
                {
                    returnResults[1, 1] = StringFunctions.FormatPorschePartNum(StringFunctions.ConvertBytesToBCD(readResults));
                }
                else
                {
                    returnResults[1, 1] = string.Empty;
                }
            }

            command[1] = 149;
            readResults = this.vc.SendRead(command);

            if (readResults.Length > 0)
            {
                if (readResults[0] != 127)
                {
                    // The second reply is tested the same way, then passed through
                    // RemoveResponseHeaderKwp2000 and RemoveResponseHeader2Byte before BCD
                    // conversion, with no part-number formatting.
                    returnResults[1, 2] = StringFunctions.ConvertBytesToBCD(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(readResults)));
                }
                else
                {
                    returnResults[1, 2] = string.Empty;
                }
            }

            return returnResults;
        }

        /// <summary>
        /// One read is made, and two BCD ranges of the stripped reply fill columns 1 and 2, the
        /// first one formatted as a part number. If either conversion throws, the catch leaves that
        /// cell and any later one null; column 3 is spare.
        /// </summary>
        private string[,] PorscheGetBarCode()
        {
            string[,] returnResults = new string[2, 4];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = k.bi(1365827312);
            byte[] command = new byte[] { 26, 145 };
            byte[] results = StringFunctions.RemoveResponseHeaderAndAckKwp2000(this.vc.SendRead(command));

            try
            {
                returnResults[1, 1] = StringFunctions.FormatPorschePartNum(StringFunctions.ConvertBytesToBCD(results, 5, 11));
                returnResults[1, 2] = StringFunctions.ConvertBytesToBCD(results, 18, 25);
            }
            catch
            {
            }

            return returnResults;
        }

        /// <summary>
        /// A single read is made with byte 1 set to 155. The reply is stripped twice, by
        /// RemoveResponseHeaderAndAckKwp2000 and then Calcs.RemoveResponseHeader, and the rest is
        /// shown as ASCII in column 1. There is no length or 127 test here.
        /// </summary>
        private string[,] PorscheGetCOM2HardwareInformation()
        {
            string[,] returnResults = new string[2, 4];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fc();
            byte[] command = new byte[] { 26, 155 };
            byte[] results = StringFunctions.RemoveResponseHeaderAndAckKwp2000(this.vc.SendRead(command));
            returnResults[1, 1] = StringFunctions.BytesToAscii(Calcs.RemoveResponseHeader(results));
            return returnResults;
        }

        /// <summary>
        /// Both values come from reads with 145 and then 149. Each reply is passed through the two
        /// header removals and formatted as a part number from ASCII. A reply whose first byte is
        /// 127 gives an empty value, and an empty reply leaves the cell null.
        /// </summary>
        private string[,] PorscheGetFaultMemory()
        {
            string[,] returnResults = new string[2, 4];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.gq();
            byte[] command = new byte[] { 26, 145 };
            byte[] results = this.vc.SendRead(command);

            if (results.Length > 0)
            {
                returnResults[1, 1] = results[0] != 127 ? StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(results)))) : string.Empty;
            }

            command[1] = 149;
            results = this.vc.SendRead(command);

            if (results.Length > 0)
            {
                returnResults[1, 2] = results[0] != 127 ? StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(results)))) : string.Empty;
            }

            return returnResults;
        }

        /// <summary>
        /// The first two values are read as in the fault memory reader but without any 127 or
        /// length test. A third request with its own two-byte command is passed through
        /// RemoveResponseByLength with 2 and then SwitchEndian. Its first four bytes form a count
        /// of seconds shown in column 3; column 4 is spare.
        /// </summary>
        private string[,] PorscheGetFaultMemoryCOM2ECUInfo()
        {
            string[,] returnResults = new string[2, 5];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.gq();
            byte[] command = new byte[] { 26, 145 };
            byte[] results = this.vc.SendRead(command);
            returnResults[1, 1] = StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(results))));
            command[1] = 149;
            results = this.vc.SendRead(command);
            returnResults[1, 2] = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(results)));

            byte[] obdCommand = new byte[] { 48, 2 };
            byte[] osbd = StringFunctions.SwitchEndian(Calcs.RemoveResponseByLength(this.vc.SendRead(obdCommand), 2));

            // With fewer than four bytes, neither the label nor the value of column 3 is set. A
            // zero count sets the label but returns with the value null.
            if (osbd.Length > 3)
            {
                returnResults[0, 3] = k.bi(1365827277);
                UInt32 seconds = BitConverter.ToUInt32(osbd, 0);

                if (seconds == 0)
                {
                    return returnResults;
                }

                // The count is split into hours, minutes and seconds; minutes and seconds are
                // padded to two digits and joined by the separator string. Example: 3725 gives 1
                // hour with remainder 125, so 2 minutes and 5 seconds, shown as 1, 02 and 05.
                // Hours are not padded or capped, so 90000 shows 25 hours.
                UInt32 hours = seconds / 60 / 60;
                UInt32 remainder = seconds - (hours * 60 * 60);
                UInt32 min = remainder / 60;
                UInt32 sec = remainder - (min * 60);

                returnResults[1, 3] = hours + k.bi(1365827259) + min.ToString().PadLeft(2, '0') + k.bi(1365827259) + sec.ToString().PadLeft(2, '0');
            }

            return returnResults;
        }

        private string[,] PorscheGetFaultMemoryCOMGroupJune2007()
        {
            string[,] returnResults = new string[2, 4];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.gq();
            byte[] command = new byte[] { 26, 128 };
            byte[] results = this.vc.SendRead(command);
            try
            {
                if (results.Length > 2)
                {
                    // A reply longer than two bytes replaces the module's CommErrors with a new
                    // ComError whose description is null, before the reply is decoded.
                    this.controlModule.CommErrors = new ComError() { desc = null };
                }

                string tempString = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(StringFunctions.RemoveResponseHeaderKwp2000(results)));

                // The decoded text must hold at least 19 characters: the first ten become the part
                // number and the next nine the second value. If the first Substring throws, both
                // cells stay null; if only the second throws, column 1 is already set.
                returnResults[1, 1] = StringFunctions.FormatPorschePartNum(tempString.Substring(0, 10));
                returnResults[1, 2] = tempString.Substring(10, 9);
            }
            catch
            {
            }

            // The 75 ms pause runs on every path, including after a swallowed failure, so callers
            // always wait before their next request.
            Thread.Sleep(75);

            return returnResults;
        }

        /// <summary>
        /// Returns one fixed pair without contacting the module. Unlike the N×2 readers, entries
        /// start at column 0, so the 2×3 table has column 0 filled and columns 1 and 2 null.
        /// </summary>
        private string[,] PorscheIAFIdNumber()
        {
            var namesAndValues = new Dictionary<string, string>();

            namesAndValues.Add(k.bi(1365827203), k.bi(1365827221));

            string[,] output = new string[2, namesAndValues.Count + 2];
            int i = 0;
            foreach (KeyValuePair<string, string> kvp in namesAndValues)
            {
                output[0, i] = kvp.Key;
                output[1, i++] = kvp.Value;
            }

            return output;
        }

        private string[,] DetermineMercedes169And245Info()
        {
            // The non-short-circuit | evaluates both comparisons. Either module ID returns the
            // fixed table, and no request is sent.
            if (this.controlModule.ModuleID == k.bi(1365827399) | this.controlModule.ModuleID == k.bi(1365827418))
            {
                return PorscheIAFIdNumber();
            }

            var namesAndValues = new Dictionary<string, string>();
            string tempResults;
            bool goodResult;
            // One three-byte command is reused with only byte 2 changed, so the requests go out in
            // a fixed order: 151, then 158 only if 151 gave no usable value, then 144, 145 and
            // 135. Each result is decoded as ASCII, message type 1.
            byte[] readCommand = new byte[] { 34, 241, 151 };

            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                try
                {
                    // Dictionary.Add throws on a repeated key; the empty catch keeps the earlier
                    // value and moves on to the next read.
                    namesAndValues.Add(AnlaufString.ez(), tempResults);
                }
                catch
                {
                }
            }
            else
            {
                readCommand[2] = 158;
                tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);

                if (goodResult)
                {
                    try
                    {
                        namesAndValues.Add(AnlaufString.ez(), tempResults);
                    }
                    catch
                    {
                    }
                }
            }

            readCommand[2] = 144;
            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                try
                {
                    namesAndValues.Add(k.bi(1365824971), tempResults);
                }
                catch
                {
                }
            }

            readCommand[2] = 145;
            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                try
                {
                    namesAndValues.Add(k.bi(1365827373), tempResults);
                }
                catch
                {
                }
            }

            readCommand[2] = 135;
            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                try
                {
                    namesAndValues.Add(AnlaufString.fn(), tempResults);
                }
                catch
                {
                }
            }

            // Entries are copied from column 0 onward in the dictionary's enumeration order, and
            // two spare columns stay null. Example: three usable values give a 2×5 table with
            // columns 0 to 2 filled.
            string[,] output = new string[2, namesAndValues.Count + 2];
            int i=0;
            foreach (KeyValuePair<string, string> kvp in namesAndValues)
            {
                output[0, i] = kvp.Key;
                output[1, i++] = kvp.Value;
            }
            return output;
        }

        /// <summary>
        /// Runs secure access first when InformationSeedKeyRequired is set, then walks the
        /// Informations list. Two formats add an entry with an empty value and send nothing. Every
        /// other entry is read, stripped with RemoveResponseHeaderUDS2, formatted, and kept only
        /// when its value is not blank. The N×2 result starts at row 1, after a blank row 0.
        /// </summary>
        private string[,] MercedesInformations()
        {
            var namesAndValues = new Dictionary<string, string>();

            if (this.controlModule.InformationSeedKeyRequired)
            {
                PorscheInformationsSeedKey(this.controlModule.ProtocolConfig.SeedKey);
            }

            foreach (Informations info in this.controlModule.Informations)
            {
                // Entries with this format add a row with an empty value and send no command.
                // RequestInformationTable drops empty values, so these rows only appear to callers
                // that use the array directly.
                if (info.format == k.bi(1365827331))
                {
                    try
                    {
                        namesAndValues.Add(info.desc, string.Empty);
                    }
                    catch
                    {
                    }

                    continue;
                }

                // As above, but the label is wrapped between two fixed strings before it is added.
                if (info.format == k.bi(1365827343))
                {
                    try
                    {
                        namesAndValues.Add(k.bi(1365820753) + info.desc + k.bi(1365820763), string.Empty);
                    }
                    catch
                    {
                    }

                    continue;
                }

                byte[] results = StringFunctions.RemoveResponseHeaderUDS2(this.vc.SendRead(info.readCommand));
                string value = this.FormatInformationStrings(results, info.startPos, info.length, info.format);

                // Whitespace-only values are dropped as well as empty ones, so blank or failed
                // reads leave no entry.
                if (value.Trim().Length > 0)
                {
                    try
                    {
                        namesAndValues.Add(info.desc, value);
                    }
                    catch
                    {
                    }
                }
            }

            // Rows 0 and 1 are preset to empty strings, and entries then fill from row 1. Row 1 is
            // overwritten when at least one entry exists, and row 0 stays blank. Example: two
            // entries give a 4×2 table with rows 1 and 2 filled and row 3 null.
            string[,] output = new string[namesAndValues.Count + 2, 2];
            output[0, 0] = string.Empty;
            output[0, 1] = string.Empty;
            output[1, 0] = string.Empty;
            output[1, 1] = string.Empty;

            int i = 1;
            foreach (KeyValuePair<string, string> kvp in namesAndValues)
            {
                output[i, 0] = kvp.Key;
                output[i++, 1] = kvp.Value;
            }

            return output;
        }

        /// <summary>
        /// Same as the reader above, except that each reply is stripped with
        /// RemoveResponseHeader2Byte rather than RemoveResponseHeaderUDS2. RequestInformation sends
        /// the first connect command before calling it.
        /// </summary>
        private string[,] PorscheInformationsCMM05()
        {
            var namesAndValues = new Dictionary<string, string>();

            if (this.controlModule.InformationSeedKeyRequired)
            {
                PorscheInformationsSeedKey(this.controlModule.ProtocolConfig.SeedKey);
            }

            foreach (Informations info in this.controlModule.Informations)
            {
                if (info.format == k.bi(1365827331))
                {
                    try
                    {
                        namesAndValues.Add(info.desc, string.Empty);
                    }
                    catch
                    {
                    }

                    continue;
                }

                if (info.format == k.bi(1365827343))
                {
                    try
                    {
                        namesAndValues.Add(k.bi(1365820753) + info.desc + k.bi(1365820763), string.Empty);
                    }
                    catch
                    {
                    }

                    continue;
                }

                byte[] results = StringFunctions.RemoveResponseHeader2Byte(this.vc.SendRead(info.readCommand));
                string value = this.FormatInformationStrings(results, info.startPos, info.length, info.format);

                if (value.Trim().Length > 0)
                {
                    try
                    {
                        namesAndValues.Add(info.desc, value);
                    }
                    catch
                    {
                    }
                }
            }

            string[,] output = new string[namesAndValues.Count + 2, 2];
            output[0, 0] = string.Empty;
            output[0, 1] = string.Empty;
            output[1, 0] = string.Empty;
            output[1, 1] = string.Empty;

            int i = 1;
            foreach (KeyValuePair<string, string> kvp in namesAndValues)
            {
                output[i, 0] = kvp.Key;
                output[i++, 1] = kvp.Value;
            }

            return output;
        }

        /// <summary>
        /// Sends one command and decodes the reply by message type; goodResult tells the caller
        /// whether to keep the value. A null reply returns empty with goodResult false. The result
        /// also stays empty for a reply that is empty or starts with 127, for an unknown type, and
        /// for a case whose length test fails.
        /// </summary>
        private string ReadUdsSingleValue(byte[] command, int messageType, out bool goodResult)
        {
            goodResult = false;
            string result = string.Empty;
            byte[] blockOne = this.vc.SendRead(command);
            if (blockOne == null)
            {
                return string.Empty;
            }

            // Types 1 to 6 decode what RemoveResponseByLength leaves with 3, and type 10 uses 2.
            // Type 3 needs more than one byte, and types 4 to 6 need more than five, before
            // anything is decoded.
            if (blockOne.Length != 0 && blockOne[0] != 127)
            {
                goodResult = true;
                switch (messageType)
                {
                    case 1:
                        result = StringFunctions.RemoveGarbageChars(StringFunctions.BytesToAscii(Calcs.RemoveResponseByLength(blockOne, 3)));
                        break;

                    case 2:
                        result = StringFunctions.RemoveGarbageChars(StringFunctions.ConvertBytesToBCD(Calcs.RemoveResponseByLength(blockOne, 3)));
                        break;

                    case 3:
                        if (blockOne.Length > 1)
                        {
                            result = StringFunctions.BytesToDateUDS(Calcs.RemoveResponseByLength(blockOne, 3));
                        }

                        break;

                    case 4:
                        if (blockOne.Length > 5)
                        {
                            int intData = StringFunctions.ConvertBytestoInt(Calcs.RemoveResponseByLength(blockOne, 3), true);
                            result = intData.ToString(CultureInfo.InvariantCulture);
                        }

                        break;

                    case 5:
                        if (blockOne.Length > 5)
                        {
                            int revision = StringFunctions.ConvertBytestoInt(Calcs.RemoveResponseByLength(blockOne, 3), true);
                            // Type 5 decodes the same bytes twice, as an integer and as BCD text,
                            // and joins them with a fixed separator.
                            result = revision.ToString(CultureInfo.InvariantCulture) + k.bi(1365827359) + StringFunctions.RemoveGarbageChars(StringFunctions.ConvertBytesToBCD(Calcs.RemoveResponseByLength(blockOne, 3)));
                        }

                        break;

                    case 6:
                        if (blockOne.Length > 5)
                        {
                            int supplierNumber = StringFunctions.ConvertBytestoInt(Calcs.RemoveResponseByLength(blockOne, 3), true);
                            // The integer goes to a supplier lookup in StaticValues, and the
                            // returned text becomes the value.
                            result = StaticValues.BMWSuppliersUDS(supplierNumber);
                        }

                        break;

                    case 10:
                        result = StringFunctions.RemoveGarbageChars(StringFunctions.BytesToAscii(Calcs.RemoveResponseByLength(blockOne, 2)));
                        break;

                    default:
                        break;
                }
            }

            // A result with no character other than '0' clears goodResult, and an empty result
            // counts as such. Example: "0000" and "" are rejected, while "0010" is kept. The loop
            // does not stop early, but the outcome is the same.
            bool nonZeroResult = false;
            foreach (var c in result)
            {
                if (c != '0')
                {
                    nonZeroResult = true;
                }
            }

            if (!nonZeroResult)
            {
                goodResult = false;
            }

            return result;
        }

        /// <summary>
        /// One read is made with the command {33, 145}. A reply longer than 8 bytes is taken as
        /// ASCII text and a shorter one as BCD with a leading zero removed; both go through
        /// part-number formatting and RemoveGarbageChars. Only column 1 gets a value. Example: a
        /// 6-byte reply takes the BCD path.
        /// </summary>
        private string[,] PorscheCOM2005FA2()
        {
            string[,] returnResults = new string[2, 5];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = k.bi(1365827561);
            byte[] command = new byte[] { 33, 145 };
            byte[] results = this.vc.SendRead(command);

            if (results.Length > 8)
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(Calcs.RemoveResponseHeader(results))));
            }
            else
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.RemoveLeadingZero(StringFunctions.ResultsToBCD(Calcs.RemoveResponseHeader(results)))));
            }
            return returnResults;
        }
        /// <summary>
        /// Both listed formats go to the part-group reader. Any other format falls back to the
        /// identifier reader, which itself returns the fixed table for two module IDs.
        /// </summary>
        private string[,] PorscheCOM2005GetFaultMemoryPRE42()
        {
            if (this.controlModule.FaultCodeFormat == k.bi(1365827581) | this.controlModule.FaultCodeFormat == k.bi(1365820042))
            {
                return this.PorscheCOM2005PartGroup();
            }

            return this.DetermineMercedes169And245Info();
        }

        /// <summary>
        /// The first read, with 135, uses the same length split as the group readers: more than 8
        /// bytes as ASCII, otherwise BCD. The second read, with 159, is passed through
        /// RemoveResponseHeader2Byte and shown as BCD in column 2, with no length test.
        /// </summary>
        private string[,] PorscheCOM2005ECUGroup()
        {
            string[,] returnResults = new string[2, 5];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.fa();
            byte[] command = new byte[] { 26, 135 };
            byte[] results = this.vc.SendRead(command);

            if (results.Length > 8)
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(Calcs.RemoveResponseHeader(results))));
            }
            else
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.RemoveLeadingZero(StringFunctions.ResultsToBCD(Calcs.RemoveResponseHeader(results)))));
            }

            command = new byte[] { 26, 159 };
            returnResults[1, 2] = StringFunctions.ResultsToBCD(StringFunctions.RemoveResponseHeader2Byte(this.vc.SendRead(command)));

            return returnResults;
        }

        /// <summary>
        /// Same first read as the reader above, but with 145 and no second read, so column 2 has
        /// its label and a null value.
        /// </summary>
        private string[,] PorscheCOM2005PartGroup()
        {
            string[,] returnResults = new string[2, 5];
            returnResults[0, 0] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[0, 1] = AnlaufString.fn();
            returnResults[0, 2] = AnlaufString.fa();
            byte[] command = new byte[] { 26, 145 };
            byte[] results = this.vc.SendRead(command);

            if (results.Length > 8)
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.BytesToAscii(Calcs.RemoveResponseHeader(results))));
            }
            else
            {
                returnResults[1, 1] = StringFunctions.RemoveGarbageChars(StringFunctions.FormatPorschePartNum(StringFunctions.RemoveLeadingZero(StringFunctions.ResultsToBCD(Calcs.RemoveResponseHeader(results)))));
            }

            return returnResults;
        }

        /// <summary>
        /// Row 0 of column 0 is always set, with an empty value below it. Column 1 is filled only
        /// when the reply is not empty, and column 2 is spare. The reply is not stripped: the ten
        /// characters start at offset 1.
        /// </summary>
        private string[,] Porsche955Engine(byte[] resultArray)
        {
            string[,] returnResults = new string[2, 3];
            returnResults[0, 0] = AnlaufString.fd();
            returnResults[1, 0] = string.Empty;

            if (resultArray.Length > 0)
            {
                returnResults[0, 1] = AnlaufString.fn();
                returnResults[1, 1] = StringFunctions.ConvertBytesToAsciiString(resultArray, 1, 10);
            }

            return returnResults;
        }

        /// <summary>
        /// Reads a long identification block; when the first reply, after its header is removed, is
        /// shorter than 42 bytes, one more raw Read is appended. The joined bytes are decoded only
        /// if there are more than 42. Bytes 2 to 13, 14 to 17 and 28 to 47 become three ASCII
        /// values, and bytes 18 to 27 are not used. With 42 bytes or fewer, every cell stays null,
        /// including column 0.
        /// </summary>
        private string[,] ProcessIdentificationPorschePCM05Catch()
        {
            string[,] returnResults = new string[2, 4];
            byte[] command = new byte[] { 26, 155 };
            byte[] firstBlock = StringFunctions.RemoveResponseHeaderKwp2000(this.vc.SendRead(command));
            byte[] secondBlock = new byte[0];

            // The extra block is appended without a header strip, and both the wait for it and its
            // bytes are logged.
            if (firstBlock.Length < 42)
            {
                Logger.Info(k.bi(1365827532));
                secondBlock = this.vc.Read();
                Logger.Info(k.bi(1365827456) + StringFunctions.ConvertBytesToHexString(secondBlock));
            }

            byte[] results = new byte[firstBlock.Length + secondBlock.Length];
            firstBlock.CopyTo(results, 0);
            secondBlock.CopyTo(results, firstBlock.Length);

            if (results.Length > 42)
            {
                byte[] firstField = new byte[12];
                for (int i = 0; i < firstField.Length; i++)
                {
                    firstField[i] = results[i + 2];
                }

                returnResults[0, 0] = string.Empty;
                returnResults[0, 1] = AnlaufString.gt();
                returnResults[1, 1] = StringFunctions.BytesToAscii(firstField);

                byte[] secondField = new byte[4];
                for (int i = 0; i < secondField.Length; i++)
                {
                    secondField[i] = results[i + 14];
                }

                returnResults[0, 2] = AnlaufString.ew();
                returnResults[1, 2] = StringFunctions.BytesToAscii(secondField);

                byte[] thirdField = new byte[20];
                // Each byte is copied inside its own try, so a short block leaves the tail of this
                // field as zero bytes. Example: 45 joined bytes copy indices 28 to 44, which is 17
                // bytes, and the last three stay zero.
                for (int i = 0; i < thirdField.Length; i++)
                {
                    try
                    {
                        thirdField[i] = results[i + 28];
                    }
                    catch
                    {
                    }
                }

                returnResults[0, 3] = AnlaufString.ez();
                returnResults[1, 3] = StringFunctions.BytesToAscii(thirdField);
            }

            return returnResults;
        }

        /// <summary>
        /// Runs secure access first when needed, then reads every Informations entry with a 10 ms
        /// pause before each request. Each reply is passed through RemoveResponseByLength with 2
        /// and then formatted. The table has Informations.Length + 2 rows: rows 0 and 1 are preset
        /// to empty, entries fill from row 1, and the last row stays null.
        /// </summary>
        private string[,] PorscheGetInformationsWithVin()
        {
            if (this.controlModule.InformationSeedKeyRequired)
            {
                PorscheInformationsSeedKey(this.controlModule.ProtocolConfig.SeedKey);
            }

            string[,] returnResults = new string[this.controlModule.Informations.Length + 2, 2];
            returnResults[0, 0] = string.Empty;
            returnResults[0, 1] = string.Empty;
            returnResults[1, 0] = string.Empty;
            returnResults[1, 1] = string.Empty;
            int i = 1;
            foreach (Informations info in this.controlModule.Informations)
            {
                returnResults[i, 0] = info.desc;
                Thread.Sleep(10);
                byte[] results = Calcs.RemoveResponseByLength(this.vc.SendRead(info.readCommand), 2);
                returnResults[i, 1] = this.FormatInformationStrings(results, info.startPos, info.length, info.format);

                // Get the new VIN
                if (info.desc.Contains(k.bi(1365824971)))
                {
                    string vinString = returnResults[i, 1];

                    if (vinString.Length > 7)
                    {
                        this.controlModule.CurrentVIN = vinString.Right(7);
                    }
                    else
                    {
                        this.controlModule.CurrentVIN = vinString;
                    }

                    this.controlModule.VinValid = StringFunctions.ValidateVIN(this.controlModule.CurrentVIN);
                }

                i += 1;
            }

            return returnResults;
        }

        /// <summary>
        /// Five fixed identifiers are read in order with one reused command, changing byte 2 each
        /// time and decoding with message types 5, 3, 1, 1 and 6. Only reads that
        /// ReadUdsSingleValue marks good are added.
        /// </summary>
        private string[,] DetermineUdsIdentification()
        {
            var namesAndValues = new Dictionary<string, string>();
            string tempResults;
            bool goodResult;
            byte[] readCommand = new byte[] { 34, 241, 80 };

            tempResults = ReadUdsSingleValue(readCommand, 5, out goodResult);
            if (goodResult)
            {
                namesAndValues.Add(k.bi(1365827474), tempResults);
            }

            readCommand[2] = 139;
            tempResults = ReadUdsSingleValue(readCommand, 3, out goodResult);
            if (goodResult)
            {
                namesAndValues.Add(k.bi(1365826662), tempResults);
            }

            readCommand[2] = 140;
            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                namesAndValues.Add(k.bi(1365826687), tempResults);
            }

            readCommand[2] = 144;
            tempResults = ReadUdsSingleValue(readCommand, 1, out goodResult);
            if (goodResult)
            {
                namesAndValues.Add(k.bi(1365824971), tempResults);
            }

            readCommand[2] = 138;
            tempResults = ReadUdsSingleValue(readCommand, 6, out goodResult);
            if (goodResult)
            {
                namesAndValues.Add(k.bi(1365826648), tempResults);
            }

            // Same 2×(Count+2) layout as the other identifier reader, filled from column 0 onward.
            string[,] output = new string[2, namesAndValues.Count + 2];
            int i = 0;
            foreach (KeyValuePair<string, string> kvp in namesAndValues)
            {
                output[0, i] = kvp.Key;
                output[1, i++] = kvp.Value;
            }

            return output;
        }

        /// <summary>
        /// The label row is always filled. The values need a reply longer than 28 bytes; otherwise
        /// row 1 stays null and the module is left unchanged. On success the method writes
        /// ModulePartNumber, CodingIndex, DiagnosticIndex, VariantIndex and ModuleIDReferance back
        /// into the control module and logs the first fields.
        /// </summary>
        private string[,] DetermineSpecialModule(byte[] resultArray)
        {
            string[,] returnResults = new string[2, 11];
            returnResults[0, 0] = AnlaufString.fg();
            returnResults[0, 1] = AnlaufString.fi();
            returnResults[0, 2] = AnlaufString.ev();
            returnResults[0, 3] = AnlaufString.fb();
            returnResults[0, 4] = AnlaufString.gs();
            returnResults[0, 5] = AnlaufString.ey();
            returnResults[0, 6] = AnlaufString.gr();
            returnResults[0, 7] = AnlaufString.fk();
            returnResults[0, 8] = AnlaufString.gn();
            returnResults[0, 9] = AnlaufString.fm();
            returnResults[0, 10] = k.bi(1365826601);

            if (resultArray.Length > 28)
            {
                // Fixed offsets: 2 to 7 part number, 8 and 9 single bytes, 10 and 11 diagnostic
                // index, 12 and 13 variant index, 14 to 17 a four-byte value, 18 supplier code,
                // and three versions starting at 19, 22 and 25.
                this.controlModule.ModulePartNumber = StringFunctions.RemoveLeadingZero(StringFunctions.ConvertBytesPartToString(resultArray, 2, 6));
                returnResults[1, 0] = this.controlModule.ModulePartNumber;
                Logger.Info(k.bi(1365826614) + this.controlModule.ModulePartNumber);
                returnResults[1, 1] = StringFunctions.ConvertByteToHexString(resultArray[8]);
                Logger.Info(k.bi(1365826570) + StringFunctions.ConvertByteToHexString(resultArray[8]));
                returnResults[1, 2] = StringFunctions.ConvertByteToHexString(resultArray[9]);
                // The byte at offset 9 is turned into hex text and parsed back with base 16, and
                // the result is stored as CodingIndex.
                this.controlModule.CodingIndex = Convert.ToByte(StringFunctions.ConvertByteToHexString(resultArray[9]), 16);
                Logger.Info(k.bi(1365826794) + this.controlModule.CodingIndex.ToString());
                returnResults[1, 3] = StringFunctions.ConvertBytesPartToString(resultArray, 10, 2);
                this.controlModule.DiagnosticIndex = StringFunctions.ConvertBytesPartToString(resultArray, 10, 2);
                Logger.Info(k.bi(1365826753) + this.controlModule.DiagnosticIndex);
                Logger.Info(k.bi(1365826721) + StringFunctions.ConvertByteToHexString(resultArray[10]) + k.bi(1365822006) + StringFunctions.ConvertByteToHexString(resultArray[11]));
                returnResults[1, 4] = StringFunctions.ConvertBytesPartToString(resultArray, 12, 2);
                this.controlModule.VariantIndex = StringFunctions.ConvertBytesPartToString(resultArray, 12, 2);
                Logger.Info(k.bi(1365826748) + this.controlModule.VariantIndex);
                Logger.Info(k.bi(1365826715) + StringFunctions.ConvertByteToHexString(resultArray[12]) + k.bi(1365822006) + StringFunctions.ConvertByteToHexString(resultArray[13]));
                returnResults[1, 5] = StringFunctions.ConvertBytesPartToString(resultArray, 14, 4);
                returnResults[1, 6] = StaticValues.BMWSuppliers(StringFunctions.ConvertByteToHexString(resultArray[18]));
                returnResults[1, 7] = StringFunctions.ConvertBytesToVersion(resultArray, 19);
                returnResults[1, 8] = StringFunctions.ConvertBytesToVersion(resultArray, 22);
                returnResults[1, 9] = StringFunctions.ConvertBytesToVersion(resultArray, 25);

                string foundName = null;
                string foundDescription = null;
                // The diagnostic and variant indices just read, together with the message address,
                // are used to look up the module reference.
                this.controlModule.ModuleIDReferance = ControlModule.FindModuleId(this.controlModule.ProtocolConfig.MessageAddress, this.controlModule.DiagnosticIndex, this.controlModule.VariantIndex, out foundName, out foundDescription);

                // When no reference is found, the label of column 10 is cleared too, so the table
                // never carries that label without a value.
                if (this.controlModule.ModuleIDReferance.Length > 0)
                {
                    returnResults[1, 10] = this.controlModule.ModuleIDReferance;
                }
                else
                {
                    returnResults[0, 10] = string.Empty;
                    returnResults[1, 10] = string.Empty;
                }
            }

            return returnResults;
        }

        /// <summary>
        /// Only three of the sixteen columns are used, and only for replies longer than 16 bytes:
        /// seven characters from offset 44, ten from offset 8, and a fixed value in column 2. A
        /// shorter reply returns a table of nulls.
        /// </summary>
        private string[,] DetermineSpecialVDSOBD(byte[] resultArray)
        {
            string[,] returnResults = new string[2, 16];

            if (resultArray.Length > 16)
            {
                returnResults[0, 0] = AnlaufString.ek();
                returnResults[0, 1] = AnlaufString.fg();
                returnResults[0, 2] = AnlaufString.fj();

                returnResults[1, 0] = StringFunctions.ConvertBytesToAsciiString(resultArray, 44, 7);
                returnResults[1, 1] = StringFunctions.ConvertBytesToAsciiString(resultArray, 8, 10);
                returnResults[1, 2] = AnlaufString.et();
            }

            return returnResults;
        }

        /// <summary>
        /// Five of the sixteen columns are used: values taken at offsets 166 and 170, eight ASCII
        /// characters at 219, and the bytes at 210 and 211 as hex text.
        /// </summary>
        private string[,] MBUDSSpecialInformationsEx(byte[] resultArray)
        {
            string[,] returnResults = new string[2, 16];

            // Offsets 166 to 226 are read. The table is only filled when the reply reaches the
            // single bytes at 210 and 211; the text at 219 stays empty on a shorter reply.
            if (resultArray.Length > 211)
            {
                returnResults[0, 0] = AnlaufString.fl();
                returnResults[0, 1] = AnlaufString.ex();
                returnResults[0, 2] = AnlaufString.fh();
                returnResults[0, 3] = AnlaufString.ev();
                returnResults[0, 4] = AnlaufString.fb();

                returnResults[1, 0] = StringFunctions.ConvertBytesPartToString(resultArray, 166, 4);
                returnResults[1, 1] = StringFunctions.ConvertBytesPartToString(resultArray, 170, 4);
                returnResults[1, 2] = StringFunctions.ConvertBytesToAsciiString(resultArray, 219, 8);
                returnResults[1, 3] = StringFunctions.ConvertByteToHexString(resultArray[210]);
                returnResults[1, 4] = StringFunctions.ConvertByteToHexString(resultArray[211]);
            }

            return returnResults;
        }

        /// <summary>
        /// The layout is chosen from byte 1 of the reply. Replies shorter than 11 bytes, or than 13
        /// for the binary layouts (all but 64), return labels only. All twelve value cells are
        /// written at the end, even when the selected case leaves some empty or zero.
        /// </summary>
        private string[,] DetermineSpecialModuleEx(byte[] resultArray)
        {
            string[,] returnResults = new string[2, 12];
            returnResults[0, 0] = AnlaufString.fn();
            returnResults[0, 1] = AnlaufString.fg();
            returnResults[0, 2] = AnlaufString.ev();
            returnResults[0, 3] = AnlaufString.fb();
            returnResults[0, 4] = AnlaufString.eu();
            returnResults[0, 5] = AnlaufString.gu();
            returnResults[0, 6] = AnlaufString.gv();
            returnResults[0, 7] = AnlaufString.go();
            returnResults[0, 8] = AnlaufString.gr();
            returnResults[0, 9] = AnlaufString.gp();
            returnResults[0, 10] = AnlaufString.gm();
            returnResults[0, 11] = AnlaufString.gl();

            // These twelve values are written to row 1 at the end in this order. Any value the
            // chosen layout does not set stays empty, or 0 for the two version numbers, which then
            // show as "0".
            string configMod = string.Empty;
            string configMod2 = string.Empty;
            string configMod3 = string.Empty;
            string extraConfigMod = string.Empty;
            string extraSupplierString = string.Empty;
            int extraVer = 0;
            int extraVer2 = 0;
            string extraPartNumber = string.Empty;
            string extraConfigMod2 = string.Empty;
            string extraPartsupplier2 = string.Empty;
            string extraConfigMod3 = string.Empty;
            string extraConfigMod4 = string.Empty;

            // Empty and one-byte replies return the label row only, with row 1 null and the module
            // unchanged.
            if (resultArray.Length == 0)
            {
                return returnResults;
            }

            byte resultMask = 192;
            byte[] tempResult = new byte[4];

            if (resultArray.Length < 2)
            {
                return returnResults;
            }

            // When byte 1 is neither 3 nor 6, the mask keeps only its top two bits. Example: 0xC5
            // gives 192, 0x45 gives 64, and 0x05 gives 0. A byte 1 of 3 or 6 selects that layout.
            if (resultArray[1] != 6 && resultArray[1] != 3)
            {
                resultMask &= resultArray[1];
            }
            else if (resultArray[1] == 3)
            {
                resultMask = 3;
            }
            else
            {
                resultMask = resultArray[1];
            }

            // Example: a byte 1 of 0x05 gives mask 0. With a 13-byte reply the mask becomes 128
            // and the binary layout is used; with a 20-byte reply it stays 0 and the text layout
            // is used. After this step the mask can only be 0, 3, 6, 64, 128 or 192, and the
            // switch handles each of them.
            if ((resultArray.Length < 14) & resultMask == 0)
            {
                resultMask = 128;
            }

            // Example: a 12-byte reply passes with mask 64 but returns the label row only with
            // mask 128.
            if (resultArray.Length < 11 || (resultArray.Length < 13 && resultMask != 64))
            {
                return returnResults;
            }

            switch (resultMask)
            {
                // Text layout: fields are decoded with Encoding.UTF7 at fixed offsets, and
                // CodingIndex is the raw byte at offset 10. The extra fields need more than 15
                // bytes and sit in a try. A field that throws, such as a version that
                // Convert.ToInt16 cannot parse, stops the fields after it and keeps those before
                // it.
                case 0:
                    if (resultArray.Length == 13)
                    {
                        configMod = StringFunctions.ConvertBytesPartToString(resultArray, 1, 4);
                        configMod2 = StringFunctions.ConvertByteToHexString(resultArray[5]);
                        extraPartsupplier2 = StringFunctions.ConvertByteToHexString(resultArray[12]);
                        extraSupplierString = StaticValues.BMWSuppliers(StringFunctions.ConvertByteToHexString(resultArray[11]));
                        extraConfigMod3 = StringFunctions.ConvertByteToHexString(resultArray[11]);
                    }
                    else
                    {
                        configMod = Encoding.UTF7.GetString(resultArray, 1, 7);
                        configMod2 = Encoding.UTF7.GetString(resultArray, 8, 1);
                        this.controlModule.CodingIndex = resultArray[10];
                        configMod3 = Encoding.UTF7.GetString(resultArray, 10, 2);
                        extraConfigMod = Encoding.UTF7.GetString(resultArray, 12, 2);
                        if (resultArray.Length > 15)
                        {
                            try
                            {
                                extraPartNumber = Encoding.UTF7.GetString(resultArray, 14, 2);
                                extraVer = Convert.ToInt16(Encoding.UTF7.GetString(resultArray, 16, 2));
                                extraVer2 = Convert.ToInt16(Encoding.UTF7.GetString(resultArray, 18, 2));
                                extraSupplierString = Encoding.UTF7.GetString(resultArray, 20, 2);
                                extraConfigMod3 = Encoding.UTF7.GetString(resultArray, 22, 8);
                                extraConfigMod2 = StaticValues.BMWSuppliers(extraSupplierString);
                                extraPartsupplier2 = Encoding.UTF7.GetString(resultArray, 30, 2);
                                extraConfigMod4 = Encoding.UTF7.GetString(resultArray, 35, 8);
                            }
                            catch
                            {
                            }
                        }
                    }

                    break;

                // Binary layout selected by a byte 1 of 3 or 6. Bytes 1 to 4 give the part text,
                // bytes 5 to 8 and 11 to 12 give hex text, and bytes 9 and 10 give the two version
                // numbers as plain values. Byte 6 also becomes CodingIndex, and byte 11 is used
                // twice, through the supplier lookup and as hex.
                case 3:
                case 6:
                    configMod = StringFunctions.ConvertBytesPartToString(resultArray, 1, 4);
                    configMod2 = StringFunctions.ConvertByteToHexString(resultArray[5]);
                    configMod3 = StringFunctions.ConvertByteToHexString(resultArray[6]);
                    this.controlModule.CodingIndex = resultArray[6];
                    extraConfigMod = StringFunctions.ConvertByteToHexString(resultArray[7]);
                    extraPartNumber = StringFunctions.ConvertByteToHexString(resultArray[8]);
                    extraVer = Convert.ToInt16(resultArray[9]);
                    extraVer2 = Convert.ToInt16(resultArray[10]);
                    extraSupplierString = StaticValues.BMWSuppliers(StringFunctions.ConvertByteToHexString(resultArray[11]));
                    extraConfigMod3 = StringFunctions.ConvertByteToHexString(resultArray[11]);
                    extraPartsupplier2 = StringFunctions.ConvertByteToHexString(resultArray[12]);
                    break;

                case 128:
                    // The top bits of byte 1 selected the layout; only its low four bits join
                    // bytes 2 to 4 in the part text. Example: a byte 1 of 0x85 contributes 0x05.
                    tempResult[0] = (byte)(resultArray[1] & 15);
                    tempResult[1] = resultArray[2];
                    tempResult[2] = resultArray[3];
                    tempResult[3] = resultArray[4];
                    configMod = StringFunctions.ConvertBytesPartToString(tempResult, 0, 4);
                    configMod2 = StringFunctions.ConvertByteToHexString(resultArray[5]);
                    configMod3 = StringFunctions.ConvertByteToHexString(resultArray[6]);
                    this.controlModule.CodingIndex = resultArray[6];
                    extraConfigMod = StringFunctions.ConvertByteToHexString(resultArray[7]);
                    // Here the version numbers come from the hex text of bytes 9 and 10 parsed by
                    // Convert.ToInt16, not from the raw byte values as in the other binary
                    // layouts. This case has no try, so text it cannot parse throws out of the
                    // method. extraPartNumber is not set in this layout.
                    extraVer = Convert.ToInt16(StringFunctions.ConvertByteToHexString(resultArray[9]));
                    extraVer2 = Convert.ToInt16(StringFunctions.ConvertByteToHexString(resultArray[10]));
                    extraSupplierString = StaticValues.BMWSuppliers(StringFunctions.ConvertByteToHexString(resultArray[11]));
                    extraConfigMod3 = StringFunctions.ConvertByteToHexString(resultArray[11]);
                    extraPartsupplier2 = StringFunctions.ConvertByteToHexString(resultArray[12]);
                    break;

                // Same as the 128 layout, except that byte 8 gives extraPartNumber, the versions
                // are the raw byte values, and the hex of byte 11 is not stored in
                // extraConfigMod3.
                case 192:
                    tempResult[0] = (byte)(resultArray[1] & 15);
                    tempResult[1] = resultArray[2];
                    tempResult[2] = resultArray[3];
                    tempResult[3] = resultArray[4];
                    configMod = StringFunctions.ConvertBytesPartToString(tempResult, 0, 4);
                    configMod2 = StringFunctions.ConvertByteToHexString(resultArray[5]);
                    configMod3 = StringFunctions.ConvertByteToHexString(resultArray[6]);
                    this.controlModule.CodingIndex = resultArray[6];
                    extraConfigMod = StringFunctions.ConvertByteToHexString(resultArray[7]);
                    extraPartNumber = StringFunctions.ConvertByteToHexString(resultArray[8]);
                    extraVer = Convert.ToInt16(resultArray[9]);
                    extraVer2 = Convert.ToInt16(resultArray[10]);
                    extraSupplierString = StaticValues.BMWSuppliers(StringFunctions.ConvertByteToHexString(resultArray[11]));
                    extraPartsupplier2 = StringFunctions.ConvertByteToHexString(resultArray[12]);
                    break;

                // Text layout for mask 64, which may run with only 11 or 12 bytes while its reads
                // reach offset 33. The try keeps every field set before the first one that throws;
                // for example, with 11 bytes configMod, configMod2 and CodingIndex are set and the
                // rest keep their defaults.
                case 64:
                    try
                    {
                        configMod = Encoding.UTF7.GetString(resultArray, 1, 7);
                        configMod2 = Encoding.UTF7.GetString(resultArray, 8, 2);
                        this.controlModule.CodingIndex = resultArray[10];
                        configMod3 = Encoding.UTF7.GetString(resultArray, 10, 2);
                        extraConfigMod = Encoding.UTF7.GetString(resultArray, 12, 2);
                        extraPartNumber = Encoding.UTF7.GetString(resultArray, 14, 2);
                        extraVer = Convert.ToInt16(Encoding.UTF7.GetString(resultArray, 16, 2));
                        extraVer2 = Convert.ToInt16(Encoding.UTF7.GetString(resultArray, 18, 2));
                        extraSupplierString = StaticValues.BMWSuppliers(Encoding.UTF7.GetString(resultArray, 20, 2));
                        extraConfigMod3 = Encoding.UTF7.GetString(resultArray, 22, 8);
                        extraPartsupplier2 = Encoding.UTF7.GetString(resultArray, 32, 2);
                    }
                    catch (Exception)
                    {
                    }

                    break;
            }

            returnResults[1, 0] = configMod;
            returnResults[1, 1] = configMod2;
            returnResults[1, 2] = configMod3;
            returnResults[1, 3] = extraConfigMod;
            returnResults[1, 4] = extraPartNumber;
            returnResults[1, 5] = Convert.ToString(extraVer);
            returnResults[1, 6] = Convert.ToString(extraVer2);
            returnResults[1, 7] = extraSupplierString;
            returnResults[1, 8] = extraConfigMod2;
            returnResults[1, 9] = extraConfigMod3;
            returnResults[1, 10] = extraPartsupplier2;
            returnResults[1, 11] = extraConfigMod4;

            // ModulePartNumber is set from the part text on every path that reaches the switch,
            // even when that text is empty.
            this.controlModule.ModulePartNumber = configMod;

            return returnResults;
        }

        /// <summary>
        /// Probes the engine module in up to three stages and returns a number for the first
        /// matching reply, or 0 when nothing matches. Each stage rewrites the shared ProtocolConfig
        /// and calls SetProtocolConfig or Initialize, and nothing restores the earlier settings.
        /// After the call, the module keeps the settings of the last stage tried.
        /// </summary>
        public int DeterminePorscheEngineType()
        {
            this.controlModule.ProtocolConfig.Protocol = k.bi(1365820145);
            // The first stage uses fixed CAN IDs and its own connect command rather than the
            // module's CommandConnect.
            this.controlModule.ProtocolConfig.DeviceCanId = 1776;
            this.controlModule.ProtocolConfig.SourceCanId = 1520;
            this.vc.SetProtocolConfig(this.controlModule.ProtocolConfig);
            byte[] commandSA2 = new byte[] { 26, 155 };
            byte[] commandSA3 = new byte[] { 16, 137 };
            CommandContainer[] connections = new CommandContainer[] { new CommandContainer() { command = commandSA3 } };

            if (this.vc.Initialize(connections))
            {
                // A decoded text longer than nine characters with a matching four-character prefix
                // is classified by its character at index 8, giving 1 or 11. Any other text moves
                // on to the next read.
                string tempString = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(this.vc.SendRead(commandSA2)));

                if (tempString.Length > 9)
                {
                    if (tempString.Substring(0, 4) == k.bi(1365826933))
                    {
                        if (tempString.Substring(8, 1) == k.bi(1365826942))
                        {
                            return 1;
                        }
                        else if (tempString.Substring(8, 1) == k.bi(1365826886))
                        {
                            return 11;
                        }
                    }
                }

                // The buffer is changed in place (145, then 159); the address 0x11 stage sets 155
                // back before its read.
                commandSA2[1] = 145;
                // A text longer than three characters then decides the result. A matching
                // three-character prefix leads to a read with 159, where a first byte of 76 gives
                // 12 and anything else gives 2; any other prefix gives 3. A text of three
                // characters or fewer falls through to the second stage.
                string tempString2 = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(this.vc.SendRead(commandSA2)));

                if (tempString2.Length > 3)
                {
                    if (tempString2.Substring(0, 3) == k.bi(1365826894))
                    {
                        commandSA2[1] = 159;
                        byte[] results = StringFunctions.RemoveResponseHeader2Byte(this.vc.SendRead(commandSA2));
                        if (results.Length > 1)
                        {
                            if (results[0] == 76)
                            {
                                return 12;
                            }
                        }

                        return 2;
                    }
                    else
                    {
                        return 3;
                    }
                }
            }

            // Second stage: the protocol, both addresses and the init type change, and the
            // module's own CommandConnect is used. A failed Initialize goes straight to the third
            // stage.
            this.controlModule.ProtocolConfig.Protocol = k.bi(1365820023);
            this.controlModule.ProtocolConfig.MessageAddress = 0x11;
            this.controlModule.ProtocolConfig.ToolAddress = 0xf1;
            this.controlModule.ProtocolConfig.InitType = k.bi(1365826904);
            this.vc.SetProtocolConfig(this.controlModule.ProtocolConfig);

            if (this.vc.Initialize(this.controlModule.CommandConnect))
            {
                commandSA2[1] = 155;
                string checkBytes = StringFunctions.BytesToAscii(this.vc.SendRead(commandSA2));
                // One fixed substring is replaced before the length is measured, and the
                // connection is closed before the checks, so every outcome of this stage leaves it
                // disconnected. A text shorter than eight characters returns 0 without trying the
                // third stage.
                checkBytes = checkBytes.Replace(k.bi(1365826853), k.bi(1365826860));
                this.vc.Disconnect();
                if (checkBytes.Length < 8)
                {
                    return 0;
                }

                // Example: a ten-character text is classified by its characters at indices 5 to 7.
                // If none of the listed values match, control falls through to the third stage.
                checkBytes = checkBytes.Substring(5, 3);

                if (checkBytes == k.bi(1365826871))
                {
                    return 5;
                }

                if (checkBytes == k.bi(1365826817) || checkBytes == k.bi(1365826827))
                {
                    return 6;
                }

                if (checkBytes == k.bi(1365826837))
                {
                    return 7;
                }

                if (checkBytes == k.bi(1365826847))
                {
                    return 8;
                }

                if (checkBytes == k.bi(1365827049))
                {
                    return 3;
                }

                if (checkBytes == k.bi(1365827059) || checkBytes == k.bi(1365827069))
                {
                    return 9;
                }
            }

            // The third stage only changes MessageAddress and tries Initialize again; success
            // gives 10 and failure gives 0.
            this.controlModule.ProtocolConfig.MessageAddress = 0x10;
            if (this.vc.Initialize(this.controlModule.CommandConnect))
            {
                return 10;
            }

            return 0;
        }

        #endregion

        #region PorscheFindBMWVin

        /// <summary>
        /// Replaces this instance's control module with one loaded from a file path under the
        /// current directory, applies its settings and reads with a two-byte command; a reply
        /// longer than one byte is converted and returned. Otherwise a second module file is loaded
        /// and read with a three-byte command, returning seven ASCII characters from offset 13 when
        /// the reply exceeds 19 bytes. If both fail, the result is an empty string, and the
        /// replacement module stays in use for later calls.
        /// </summary>
        public string FindBMWVin()
        {
            string retValue = string.Empty;
            this.controlModule = new ControlModule(Environment.CurrentDirectory + k.bi(1365827015));
            this.vc.SetProtocolConfig(this.controlModule.ProtocolConfig);
            if (this.vc.Initialize(this.controlModule.CommandConnect))
            {
                byte[] commandString = new byte[] { 2, 2 };
                byte[] result = this.vc.SendRead(commandString);
                if (result.Length > 1)
                {
                    retValue = StringFunctions.ConvertBytesToVINDS2(result);
                    return retValue;
                }
            }

            this.controlModule = new ControlModule(Environment.CurrentDirectory + k.bi(1365826987));
            this.vc.SetProtocolConfig(this.controlModule.ProtocolConfig);
            if (this.vc.Initialize(this.controlModule.CommandConnect))
            {
                byte[] commandString = new byte[] { 34, 16, 16 };
                byte[] result = this.vc.SendRead(commandString);
                if (result.Length > 19)
                {
                    retValue = StringFunctions.ConvertBytesToAsciiString(result, 13, 7);
                }
            }

            return retValue;
        }

        #endregion

        /// <summary>
        /// Turns off CAN filtering, sets the tool and message addresses on the shared
        /// ProtocolConfig, applies it, and returns what the connector's discovery finds. The
        /// changed settings stay in the module after the call.
        /// </summary>
        public ControlModuleID[] DiscoverModulesBmwdcan()
        {
            this.controlModule.ProtocolConfig.FilterCAN = false;
            this.controlModule.ProtocolConfig.ToolAddress = 0xf1;
            this.controlModule.ProtocolConfig.MessageAddress = 0xdf;
            this.vc.SetProtocolConfig(this.controlModule.ProtocolConfig);
            return this.vc.DiscoverModulesBMWDCAN();
        }
    }
}
