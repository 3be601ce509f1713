/*
 * Reads stored and shadow fault codes from a vehicle control module, decodes the reply bytes into
 * FaultCode records, and clears codes again. RequestFaultCodes and RequestFaultCodesWithData
 * compare the module's ModuleID, protocol and FaultCodeFormat with fixed k.bi values and pass the
 * reply to one of many byte-layout decoders. Most decoders read a count byte, step through packets
 * of FaultCodePacketLength bytes, take an id of FaultCodeByteLength bytes, copy description, link
 * and alternate code from the module's PossibleFaultCodes, and append text built from a status
 * byte. Some decoders send their own follow-up requests through the connector, and several also
 * fetch freeze frames per code. State is shared through the control module: readers consult its
 * lengths, offset and tables, some write back FaultCodePacketLength, CommErrors or
 * CurrentFaultCodes, and EraseFaultCodes clears one module code by code from CurrentFaultCodes, so
 * on that path RequestFaultCodesWithStatus has to run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NLog;
using DiagnoseFramework;
using DiagnoseFramework.DiagObjects;


namespace DiagModel.Protocol
{
    /// <summary>
    /// Keeps no fault data of its own between calls; whatever persists is written onto the control
    /// module. Every exchange with the vehicle goes through the connector's SendRead, Send or Read,
    /// so one instance is tied to one module and connector pair.
    /// </summary>
    public class ProcessFaultCodes : IFaultCodes
    {
        /// <summary>
        /// Supplies the configuration every decoder reads: protocol, format, ids, packet and id
        /// lengths, offset, command arrays, and fault and freeze-frame tables. It also receives
        /// results written back: CurrentFaultCodes, CommErrors, and FaultCodePacketLength, which is
        /// set in two places.
        /// </summary>
        private IControlModule controlModule;
        /// <summary>
        /// Most decoders send with SendRead and use the bytes it returns. ReadFaultsSequential and
        /// ReadTypePcodeFaults also call Read to collect further replies without sending anything.
        /// </summary>
        private IVehicleConnector conn;

        /// <summary>
        /// Used only by EraseFaultCodes, which records an event here before any clear command is
        /// sent.
        /// </summary>
        private readonly WorkLog workLog = WorkLog.Instance;

        /// <summary>
        /// Keeps both references as given, without checks. Every reader dereferences them, so a
        /// null module or connector fails on the first call rather than here.
        /// </summary>
        public ProcessFaultCodes(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            this.controlModule = controlModule;
            conn = vehicleConnector;
        }

        /// <summary>
        /// Static, so all instances share it. GMLAN325CF, Ford29bCanFaultRead, GenericFaultRead,
        /// TYPE3FaultRead and ReadTypePcodeFaults write to it.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Request All Fault codes.
        /// </summary>
        /// <param name="shadow">Use Stored or Shadow Codes</param>
        public List<FaultCode> RequestFaultCodesWithStatus(bool shadow)
        {
            // Reads with clearCodes false, so GMLAN325CF never sends its clear request from here.
            // The result is stored on the module before splitting because KWP2000_ClearFaults,
            // reached from EraseFaultCodes, iterates CurrentFaultCodes.
            controlModule.CurrentFaultCodes = RequestFaultCodes(shadow, false);
            // Returns a new list in the same order as the stored array, with each description
            // split into a leading part and status lines.
            return SplitStatus(controlModule.CurrentFaultCodes);
        }

        /// <summary>
        ///     Request Fault codes for the configured protocol.
        /// </summary>
        /// <returns></returns>
        public FaultCode[] RequestFaultCodes(bool shadow, bool clearCodes)
        {
            // Sends the read requests the configuration calls for and decodes the reply. The first
            // test that matches decides the path, and this ModuleID test comes before any protocol
            // test, so this module is always read by ReadTypePcodeFaults, whatever its protocol,
            // with shadow and clearCodes not applied. Most other branches pass raw bytes to
            // K2000Read, which dispatches again on FaultCodeFormat. A protocol that matches no
            // branch records a CommErrors entry and yields an empty array.
            if (controlModule.ModuleID == k.bi(1365820650))
            {
                return ReadTypePcodeFaults();
            }

            // Zero-length result returned by the Ford retry branch when every attempt fails and by
            // the unknown-protocol fallback.
            FaultCode[] codes = new FaultCode[0];

            string protocol = controlModule.ProtocolConfig.Protocol;

            if (protocol == k.bi(1365819973))
            {
                // Under this protocol two module ids have fixed-layout readers of their own. Every
                // other module gets KWP2000FastRead, which also ignores shadow.
                if (controlModule.ModuleID == k.bi(1365820587))
                {
                    return GMLAN313CF();
                }
                if (controlModule.ModuleID == k.bi(1365820597))
                {
                    // The only place clearCodes has any effect: GMLAN325CF sends its clear request
                    // before reading when it is true.
                    return GMLAN325CF(clearCodes);
                }
                return KWP2000FastRead();
            }
            if (protocol == k.bi(1365820005))
            {
                // Ford29bCAN81217F builds its own request sequence and ignores shadow and the
                // module's read commands.
                return Ford29bCAN81217F();
            }
            if (protocol == k.bi(1365820023))
            {
                // For this one module, the protocol's usual header-stripped read is replaced by
                // the fixed Ford sequence.
                if (controlModule.ModuleID == k.bi(1365820069))
                {
                    return Ford29bCAN81217F();
                }
                // The response header is removed first, and FaultCodeOffset is passed as start.
                // Decoders that use start therefore look for the count byte at that offset of the
                // stripped reply. Example: with offset 1 and a stripped reply AA 02 ...,
                // K2000ReadStandard sees a count of 2.
                byte[] reccvdata = StringFunctions.RemoveResponseHeaderKwp2000(conn.SendRead(controlModule.CommandReadFaults[0].command));
                return K2000Read(reccvdata, controlModule.FaultCodeOffset);
            }
            if (protocol == k.bi(1365819987))
            {
                // shadow only decides which command array supplies the request. Decoding below is
                // the same for both.
                CommandContainer[] readCommands = shadow ? controlModule.CommandReadShadowFaults : controlModule.CommandReadFaults;
                byte[] reccvdatak2000 = conn.SendRead(readCommands[0].command);
                if (reccvdatak2000 != null)
                {
                    // An empty but non-null reply is sent again exactly once with the same
                    // command. A second empty reply goes on to K2000Read as it is.
                    if (reccvdatak2000.Length == 0)
                    {
                        reccvdatak2000 = conn.SendRead(readCommands[0].command);
                    }
                }
                // For this format, the packet length is forced to 11 bytes for shadow reads and 10
                // for stored reads. The value is written to the shared module, so it also governs
                // later reads and RequestFaultCodesWithData until something sets it again.
                if (controlModule.FaultCodeFormat == k.bi(1365820606))
                {
                    controlModule.FaultCodePacketLength = shadow ? 11 : 10;
                }
                // start 1 puts the count byte at index 1 for the decoders that take start.
                return K2000Read(reccvdatak2000, 1);
            }
            byte[] reccvdatastandard;
            if (protocol == k.bi(1365819964))
            {
                // Shadow replies under this protocol are decoded by ISO9141_ReadStandard, with the
                // count at index 3 and packets from index 4. Stored replies go through K2000Read
                // with the count at index 1.
                if (shadow)
                {
                    reccvdatastandard = conn.SendRead(controlModule.CommandReadShadowFaults[0].command);
                    return ISO9141_ReadStandard(reccvdatastandard, 3);
                }
                reccvdatastandard = conn.SendRead(controlModule.CommandReadFaults[0].command);
                return K2000Read(reccvdatastandard, 1);
            }
            if (protocol == k.bi(1365819914))
            {
                // Same split as the previous protocol, except that shadow replies also go through
                // K2000Read, with start 3.
                if (shadow)
                {
                    reccvdatastandard = conn.SendRead(controlModule.CommandReadShadowFaults[0].command);
                    return K2000Read(reccvdatastandard, 3);
                }
                reccvdatastandard = conn.SendRead(controlModule.CommandReadFaults[0].command);
                return K2000Read(reccvdatastandard, 1);
            }
            // This protocol and the next read stored codes only; shadow is ignored.
            if (protocol == k.bi(1365819954))
            {
                return K2000Read(conn.SendRead(controlModule.CommandReadFaults[0].command), 1);
            }
            if (protocol == k.bi(1365820638))
            {
                return K2000Read(conn.SendRead(controlModule.CommandReadFaults[0].command), 1);
            }
            if (protocol == k.bi(1365820155) || protocol == k.bi(1365820100))
            {
                if (controlModule.ModuleID == k.bi(1365820650))
                {
                    return ReadFaultsSequential();
                }
                // Makes up to three attempts. A reply is accepted only when it is non-empty and
                // its first byte equals the first request byte plus 0x40; for example, a request
                // starting 0x21 needs a reply starting 0x61. Three rejected replies give an empty
                // array and no CommErrors entry.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    byte[] reccvdataFord = conn.SendRead(controlModule.CommandReadFaults[0].command);
                    if (reccvdataFord != null && reccvdataFord.Length != 0 && controlModule.CommandReadFaults[0].command[0] + 0x40 == reccvdataFord[0])
                    {
                        return Ford29bCanFaultRead(reccvdataFord, 1);
                    }
                }
                return codes;
            }
            if (protocol == k.bi(1365819943))
            {
                // K2000FaultRead and K2000FaultReadTYPE3 send their own requests, so no reply is
                // read here.
                return K2000FaultRead();
            }
            if (protocol == k.bi(1365820132))
            {
                return K2000FaultReadTYPE3();
            }
            if (protocol == k.bi(1365820145))
            {
                // UdsFaultRead chooses the byte layout from FaultCodeFormat; one of its formats
                // discards this reply and reads again.
                byte[] reccvdataUds = conn.SendRead(controlModule.CommandReadFaults[0].command);
                return UdsFaultRead(reccvdataUds);
            }
            if (protocol == k.bi(1365819929))
            {
                // Both paths decode with WordFaultRead; shadow only selects the command array.
                if (shadow)
                {
                    byte[] reccvdataShadow = conn.SendRead(controlModule.CommandReadShadowFaults[0].command);
                    return WordFaultRead(reccvdataShadow);
                }
                byte[] reccvdataWord = conn.SendRead(controlModule.CommandReadFaults[0].command);
                return WordFaultRead(reccvdataWord);
            }

            // CommErrors gets a k.bi value followed by the protocol name. The caller sees only an
            // empty array, so this error has to be read from the module.
            controlModule.CommErrors = new ComError { desc = k.bi(1365820556) + controlModule.ProtocolConfig.Protocol };
            return codes;
        }


        /// <summary>
        /// Returns true only for a non-null, non-empty reply whose first byte differs from the
        /// first request byte by exactly 0x40 in either direction; no other byte is examined. An
        /// empty dataSent throws IndexOutOfRangeException at the first comparison.
        /// </summary>
        public bool ValidateResponse(IVehicleConnector conn, byte[] dataSent, byte[] dataRecv)
        {
            // check if we've had a null
            if (dataRecv == null) return false;

            // check if we've had anything back
            if (dataRecv.Length == 0) return false;

            // check simplest, generic ISO15031 / KWP2000 / KWPFast Response
            // checks for format: (request + 0x40) = response
            if (dataSent[0] == dataRecv[0] + 0x40) return true;
            // Example: sent 0x13 and received 0x53 passes this test; sent 0x53 and received 0x13
            // passes the one before it.
            if (dataSent[0] + 0x40 == dataRecv[0]) return true;

            // no match, no good
            return false;
        }

        /// <summary>
        ///     Decode already received fault data for the configured protocol.
        /// </summary>
        public FaultCode[] RequestFaultCodesWithData(byte[] faultData, bool shadow)
        {
            // Decodes bytes the caller already holds, using the same protocol tests as
            // RequestFaultCodes but without ModuleID checks, retries or first-byte checks. Not
            // every path is free of sending: the K2000FaultRead and TYPE3 branches send their own
            // requests and ignore faultData, and several K2000Read formats send as well. Protocols
            // that RequestFaultCodes handles but this method does not test, such as the first one
            // tested there and the word-format one, end in the CommErrors fallback.
            FaultCode[] codes = new FaultCode[0];
            string protocol = controlModule.ProtocolConfig.Protocol;

            if (protocol == k.bi(1365820023))
            {
                // FaultCodeOffset is passed as start here too, but no header is stripped. The
                // caller's bytes therefore have to be in the stripped form that RequestFaultCodes
                // produces for this protocol.
                return K2000Read(faultData, controlModule.FaultCodeOffset);
            }
            if (protocol == k.bi(1365819987))
            {
                // Unlike the live read, shadow does not change the packet length here; whatever
                // FaultCodePacketLength the module currently holds is used.
                return K2000Read(faultData, 1);
            }
            if (protocol == k.bi(1365819964))
            {
                if (shadow)
                {
                    return ISO9141_ReadStandard(faultData, 3);
                }
                return K2000Read(faultData, 1);
            }
            if (protocol == k.bi(1365819914))
            {
                if (shadow)
                {
                    return K2000Read(faultData, 3);
                }
                return K2000Read(faultData, 1);
            }
            if (protocol == k.bi(1365819954))
            {
                return K2000Read(faultData, 1);
            }
            if (protocol == k.bi(1365820638))
            {
                return K2000Read(faultData, 1);
            }
            if (protocol == k.bi(1365820155) || protocol == k.bi(1365820100))
            {
                // Decoded directly with the count at index 1. The reply's first byte is not
                // compared with any request.
                return Ford29bCanFaultRead(faultData, 1);
            }
            if (protocol == k.bi(1365819943))
            {
                return K2000FaultRead();
            }
            if (protocol == k.bi(1365820132))
            {
                return K2000FaultReadTYPE3();
            }
            if (protocol == k.bi(1365820145))
            {
                return UdsFaultRead(faultData);
            }

            controlModule.CommErrors = new ComError { desc = k.bi(1365820556) + controlModule.ProtocolConfig.Protocol };
            return codes;
        }

        /// <summary>
        /// Maps every code through the single-code overload and keeps their order. A null array
        /// throws ArgumentNullException from Select.
        /// </summary>
        private List<FaultCode> SplitStatus(FaultCode[] faultCodes)
        {
            return faultCodes.Select(SplitStatus).ToList();
        }

        /// <summary>
        /// Splits a description at its first '&lt;'. The text before it becomes FaultDesc. The rest
        /// has three k.bi substrings replaced by another k.bi value and is then split on carriage
        /// returns and line feeds into FaultStatusDesc, with empty pieces dropped. A null
        /// description, one without '&lt;', or one that begins with '&lt;' is returned unchanged.
        /// Example: ABC&lt;x, a line feed, then y, with none of the replaced values present, gives
        /// FaultDesc ABC and status lines &lt;x and y.
        /// </summary>
        private FaultCode SplitStatus(FaultCode code)
        {
            if (code.FaultDesc == null) return code;

            int index = code.FaultDesc.IndexOf('<');

            if (index < 1) return code;

            var statusString = code.FaultDesc.Substring(0, index);
            // Starts at the '<' itself, so the '<' stays at the front of the first status line.
            var descString = code.FaultDesc.Substring(index, code.FaultDesc.Length - index);
            descString = descString.Replace(k.bi(1365820797), k.bi(1365820742));
            descString = descString.Replace(k.bi(1365820753), k.bi(1365820742));
            descString = descString.Replace(k.bi(1365820763), k.bi(1365820742));
            string[] result = descString.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            code.FaultStatusDesc = new List<string>();
            code.FaultStatusDesc = result.ToList();
            code.FaultDesc = statusString;
            return code;
        }

        /// <summary>
        /// Decodes one three-byte record. The id comes from bytes 0 and 1, or from byte 0 alone
        /// when FaultCodeByteLength is not 2, and status comes from byte 2. Description, link and
        /// alternate code come from the last matching PossibleFaultCodes entry, because the scan
        /// does not stop at a match. Status then adds one ac value for the low nibble and one of
        /// two ac values for each of bits 0x10, 0x40 and 0x80; bit 0x20 is not read. Example:
        /// status 0x93 gives nibble 3 (ac.fs), then ac.gg, ac.gf and ac.gi.
        /// </summary>
        private FaultCode ProcessTypePcode(byte[] data)
        {

            // A Standard, type p code read.
            var fc = new FaultCode();
            ushort id;
            if (controlModule.FaultCodeByteLength == 2)
            {
                // On a little-endian host BitConverter reads bytes 0x12 0x34 as 0x3412, and that
                // value is then passed through SwitchEndianUInt16.
                id = BitConverter.ToUInt16(data, 0);
                id = StringFunctions.SwitchEndianUInt16(id);
            }
            else
            {
                id = Convert.ToUInt16(data[0]);
            }

            fc.FaultId = id;

            int i;
            for (i = 0; i < controlModule.PossibleFaultCodes.Count; i++)
            {

                if (controlModule.PossibleFaultCodes[i].FaultId == id)
                {
                    fc.FaultDesc = controlModule.PossibleFaultCodes[i].FaultDesc;
                    fc.InfoLink = controlModule.PossibleFaultCodes[i].InfoLink;
                    fc.AltCode = controlModule.PossibleFaultCodes[i].AltCode;
                }
            }


            // Only the low four bits select the text, so failStatus ranges from 0x00 to 0x0F.
            // Nibbles 0x01 and 0x0E both append ac.gc.
            byte failStatus = (byte)(data[2] & 0x0F);
            if (failStatus == 0x00) fc.FaultDesc += ac.ft();
            if (failStatus == 0x01) fc.FaultDesc += ac.gc();
            if (failStatus == 0x02) fc.FaultDesc += ac.gd();
            if (failStatus == 0x03) fc.FaultDesc += ac.fs();
            if (failStatus == 0x04) fc.FaultDesc += ac.fv();
            if (failStatus == 0x05) fc.FaultDesc += ac.fu();
            if (failStatus == 0x06) fc.FaultDesc += ac.ga();
            if (failStatus == 0x07) fc.FaultDesc += ac.gb();
            if (failStatus == 0x08) fc.FaultDesc += ac.fr();
            if (failStatus == 0x09) fc.FaultDesc += ac.fy();
            if (failStatus == 0x0A) fc.FaultDesc += ac.fx();
            if (failStatus == 0x0B) fc.FaultDesc += ac.fw();
            if (failStatus == 0x0C) fc.FaultDesc += ac.fp();
            if (failStatus == 0x0D) fc.FaultDesc += ac.fz();
            if (failStatus == 0x0E) fc.FaultDesc += ac.gc();
            if (failStatus == 0x0F) fc.FaultDesc += ac.fq();
            if (failStatus == 0x10) fc.FaultDesc += ac.fo();

            // is it a hard fault

            if ((data[2] & 0x10) == 0x10)
            {
                fc.FaultDesc += ac.gg();
            }
            else
            {
                fc.FaultDesc += ac.gh();
            }

            if ((data[2] & 0x40) == 0x40)
            {
                fc.FaultDesc += ac.ge();
            }
            else
            {
                fc.FaultDesc += ac.gf();
            }
            if ((data[2] & 0x80) == 0x80)
            {
                fc.FaultDesc += ac.gi();
            }
            else
            {
                fc.FaultDesc += ac.gj();
            }


            return fc;
        }


        /// <summary>
        /// Sends the first read command and walks the reply from FaultCodeOffset in steps of
        /// FaultCodePacketLength. The first byte of each packet is taken as the id and matched to
        /// the first table entry with that id. A one-byte reply, a reply shorter than one packet,
        /// or a five-byte reply whose first four bytes are zero gives no codes. A trailing partial
        /// packet still yields an id: offset 1, packet length 3 and an 8-byte reply give ids from
        /// indexes 1, 4 and 7. More than 50 packets, or any other exception, gives an empty array.
        /// </summary>
        private FaultCode[] KWP2000FastRead()
        {

            FaultCode[] faultCodes;
            byte[] reccvdata;
            try
            {
                reccvdata = conn.SendRead(controlModule.CommandReadFaults[0].command);
                StringFunctions.ConvertBytesToHexString(reccvdata);

                if (reccvdata.Length == 1)
                {
                    return new FaultCode[0];
                }
                if (reccvdata.Length < controlModule.FaultCodePacketLength)
                {
                    return new FaultCode[0];
                }
                if (reccvdata.Length == 5 && reccvdata[0] == 0x00 & reccvdata[1] == 0x00 & reccvdata[2] == 0x00 & reccvdata[3] == 0x00)
                {
                    return new FaultCode[0];
                }


                // Fixed working buffer with one slot per packet; the exact-size copy below drops
                // the slots that were not used.
                var fc = new FaultCode[50]; //new fault code of 50 
                int counter = 0;
                int i;


                for (i = controlModule.FaultCodeOffset; i < reccvdata.Length; i = i + controlModule.FaultCodePacketLength)
                {

                    fc[counter].FaultId = reccvdata[i];
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == fc[counter].FaultId)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            break;
                        }
                    }
                    counter++;
                }

                // Copies only the filled slots, so callers see exactly one entry per packet read.
                faultCodes = new FaultCode[counter];
                for (i = 0; i < counter; i++)
                {
                    faultCodes[i] = fc[i];
                }

            }
            catch (Exception)
            {


                faultCodes = new FaultCode[0];

            }
            return faultCodes;
        }

        /// <summary>
        /// Sends two fixed four-byte requests in this order and decodes their two replies together.
        /// Neither reply is checked here; the decoder's length test is the first thing that touches
        /// them.
        /// </summary>
        private FaultCode[] GMLAN313CF()
        {
            byte[] start1 =
                {
                    0x01,
                    0x04,
                    0x01,
                    0x20
                };
            byte[] start2 =
                {
                    0x01,
                    0x03,
                    0x01,
                    0x28
                };
            byte[] reccvdata = conn.SendRead(start1);
            byte[] reccvdata2 = conn.SendRead(start2);
            return GMLAN313CF(reccvdata, reccvdata2);
        }

        /// <summary>
        /// The first reply must be at least 4 bytes (bytes 0 to 3 are read), the second at least 3.
        /// </summary>
        private FaultCode[] GMLAN313CF(byte[] reccvdata, byte[] reccvdata2)
        {
            // Maps single bits to fixed ids in this order. Bit 0x10 of first-reply bytes 0 to 3
            // gives ids 0x0B to 0x0E. Bits 0x01, 0x02, 0x04, 0x08, 0x20 and 0x40 of second-reply
            // byte 0 give 0x0F to 0x14. Bits 0x01 to 0x20 of second-reply byte 1 give 0x15 to
            // 0x1A. That is at most 16 ids, the size of this buffer. Example: second-reply byte 0
            // equal to 0x21 yields 0x0F and 0x13.
            var codes = new FaultCode[16];
            int counter = 0;

            if ((reccvdata2.Length < 3) | (reccvdata.Length < 4))
            {
                return new FaultCode[0];
            }

            if ((reccvdata[0] & 0x10) == 0x10)
            {
                codes[counter++].FaultId = 0x0B;
            }
            if ((reccvdata[1] & 0x10) == 0x10)
            {
                codes[counter++].FaultId = 0x0C;
            }
            if ((reccvdata[2] & 0x10) == 0x10)
            {
                codes[counter++].FaultId = 0x0D;
            }
            if ((reccvdata[3] & 0x10) == 0x10)
            {
                codes[counter++].FaultId = 0x0E;
            }
            if ((reccvdata2[0] & 0x01) == 0x01)
            {
                codes[counter++].FaultId = 0x0F;
            }
            if ((reccvdata2[0] & 0x02) == 0x02)
            {
                codes[counter++].FaultId = 0x10;
            }
            if ((reccvdata2[0] & 0x04) == 0x04)
            {
                codes[counter++].FaultId = 0x11;
            }
            if ((reccvdata2[0] & 0x08) == 0x08)
            {
                codes[counter++].FaultId = 0x12;
            }
            if ((reccvdata2[0] & 0x20) == 0x20)
            {
                codes[counter++].FaultId = 0x13;
            }
            if ((reccvdata2[0] & 0x40) == 0x40)
            {
                codes[counter++].FaultId = 0x14;
            }
            if ((reccvdata2[1] & 0x01) == 0x01)
            {
                codes[counter++].FaultId = 0x15;
            }
            if ((reccvdata2[1] & 0x02) == 0x02)
            {
                codes[counter++].FaultId = 0x16;
            }
            if ((reccvdata2[1] & 0x04) == 0x04)
            {
                codes[counter++].FaultId = 0x17;
            }
            if ((reccvdata2[1] & 0x08) == 0x08)
            {
                codes[counter++].FaultId = 0x18;
            }
            if ((reccvdata2[1] & 0x10) == 0x10)
            {
                codes[counter++].FaultId = 0x19;
            }
            if ((reccvdata2[1] & 0x20) == 0x20)
            {
                codes[counter++].FaultId = 0x1A;
            }

            // Copies the collected ids into an exact-size array. Description, link and alternate
            // code come from the first table entry with the same id; ids with no entry keep only
            // FaultId.
            var ret1 = new FaultCode[counter];
            for (int i = 0; i < counter; i++)
            {
                ret1[i].FaultId = codes[i].FaultId;
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {
                    if (controlModule.PossibleFaultCodes[j].FaultId == ret1[i].FaultId)
                    {
                        ret1[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        ret1[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        ret1[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        break;
                    }
                }
            }
            return ret1;
        }

        /// <summary>
        /// Sends a single one-byte request through the list overload of SendRead. Each returned
        /// reply becomes one code whose id is that reply's first byte, with fields from the first
        /// matching table entry; an empty reply in the list throws.
        /// </summary>
        private FaultCode[] ISO14230Read()
        {
            var commands = new List<byte[]>();
            var command = new byte[]
                {
                    0x07
                };
            commands.Add(command);
            var reccvdatak2000 = conn.SendRead(commands);
            int count = reccvdatak2000.Count;
            var fc = new FaultCode[count];
            for (int i = 0; i < count; i++)
            {
                uint id = reccvdatak2000[i][0];

                fc[i].FaultId = id;
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {
                    if (controlModule.PossibleFaultCodes[j].FaultId == id)
                    {
                        fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        break;
                    }
                }
            }
            return fc;
        }


        /// <summary>
        /// Optionally sends a one-byte clear request first and ignores its reply, then reads with a
        /// one-byte request through the list overload. When a reply came back and CurrentVoltage is
        /// above 1, the first reply is recut into 20-byte records; otherwise the replies are
        /// decoded as returned. Each record then yields one code with its id in byte 2, and any
        /// record shorter than 19 bytes empties the whole result.
        /// </summary>
        private FaultCode[] GMLAN325CF(bool clearCodes)
        {
            var commands = new List<byte[]>();
            var command = new byte[] { 0x07 }; 
            commands.Add(command);
            if (clearCodes)
            {
                var commandSF = new byte[] { 0x05 };
                conn.SendRead(commandSF);
            }
            var reccvdatak2000 = conn.SendRead(commands);
            if (reccvdatak2000.Count > 0)
            {
                if (conn.CurrentVoltage() > 1)
                {
                    var commands2 = new List<byte[]>();
                    // Records are recut only when the first reply holds at least one full 20-byte
                    // record; a shorter reply leaves the list as returned.
                    int sstages = (reccvdatak2000[0].Length / 20);
                    StringFunctions.ConvertBytesToHexString(reccvdatak2000[0]);
                    // The record count is the first byte of the reply, and that same byte is also
                    // byte 0 of the first record.
                    int count = reccvdatak2000[0][0];
                    int index;
                    int state = 0;
                    byte current = 0x00;
                    if (sstages > 0)
                    {
                        for (index = 0; index < count; index++)
                        {
                            try
                            {
                                var extra = new byte[20];
                                // state grows by one on each pass, so record n starts at n*20+n:
                                // offsets 0, 21, 42 and so on, with one byte skipped between
                                // records. A copy that runs past the end throws and is swallowed,
                                // so only complete records survive. A record is kept only when its
                                // byte 3 differs from byte 3 of the record just before it, kept or
                                // not; the first record is compared with 0.
                                Array.Copy(reccvdatak2000[0], index * 20 + state++, extra, 0, 20);
                                if (extra[3] != current)
                                {
                                    commands2.Add(extra);
                                }
                                current = extra[3];
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                        }
                        // The raw replies are replaced by the kept records only in this branch,
                        // and any replies after the first are discarded here as well.
                        reccvdatak2000.Clear();
                        foreach (byte[] com in commands2)
                        {
                            reccvdatak2000.Add(com);
                        }
                    }
                }
            }
            // count2 is taken after recutting, so it counts the kept records; a short record below
            // still replaces the whole result with an empty array.
            int count2 = reccvdatak2000.Count;
            var fc = new FaultCode[count2];
            logger.Info(k.bi(1365820708), count2);
            int i = 0;
            foreach (byte[] x in reccvdatak2000)
            {
                // Any record shorter than 19 bytes replaces the whole result with an empty array
                // and ends the read.
                if (x.Length < 19)
                {
                    fc = new FaultCode[0];
                    break;
                }
                uint id = x[2];

                fc[i].FaultId = id;
                logger.Info(k.bi(1365820726), fc[i].FaultId);
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {

                    if (controlModule.PossibleFaultCodes[j].FaultId == id)
                    {
                        fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        break;
                    }
                }
                i++;
            }
            return fc;
        }

        /// <summary>
        /// Ford 29bCAN 81217F Record
        /// </summary>
        /// <returns></returns>
        private FaultCode[] Ford29bCAN81217F()
        {
            // Checks that a device is present, then sends a fixed sequence: a request whose reply
            // is read as text to choose the address, two setup requests whose replies are not
            // decoded, and ten reads over consecutive addresses. Byte 1 of each read reply is an
            // id when it is non-zero, and those ids are matched against the table. Without a
            // device the result is one placeholder entry, with FaultId 999 and an ac.gk
            // description, rather than an empty array.
            FaultCode[] noCodes = new FaultCode[1];
            noCodes[0].FaultId = 999;
            noCodes[0].FaultDesc = ac.gk();
            if (conn.IsDevicePresent() != k.bi(1365820678))
            {
                return noCodes;
            }
            bool alternateAddress = false;
            byte[] start1 =
                {
                    0x1A, 0x9B
                };
            // The reply is decoded as text and checked for a fixed prefix and a marker. When both
            // are found, the module is read at the alternate address. A text shorter than the
            // 7-character prefix leaves the usual address.
            string reccv = Encoding.UTF7.GetString(conn.SendRead(start1));
            if (reccv.Length >= 7 && reccv.Substring(0, 7) == k.bi(1365820689) && reccv.IndexOf(k.bi(1365820703), StringComparison.Ordinal) > 0)
            {
                alternateAddress = true;
            }
            byte[] start2 =
                {
                    0x27, 0x01
                };
            int l = conn.SendRead(start2).Length;
            byte[] start3 =
                {
                    0x10, 0x86
                };
            conn.SendRead(start3);
            // 3680650 is 0x38298A, the same value as bytes 1 to 3 of start4, so highReading tracks
            // the address in the request. The alternate start 3700616 is 0x387788, which matches
            // bytes 1 to 3 after the two overrides below.
            int highReading = 3680650;
            byte[] start4 =
                {
                    0x23, 0x38, 0x29, 0x8A, 0x02
                };
            if (alternateAddress)
            {
                highReading = 3700616;
                start4[2] = 0x77;
                start4[3] = 0x88;
            }

            var readPairs = new byte[10, 2];
            // Makes ten reads in all. After each one the address advances by 30 and is written
            // back into bytes 1 to 3: from 0x38298A, the second read uses 3680680, which is
            // 0x3829A8. A reply shorter than three bytes throws, and nothing in this method
            // catches it.
            for (int j = 0; j < 10; j++)
            {
                var temp = conn.SendRead(start4);
                for (var b = 0; b < 2; b++)
                {
                    readPairs[j, b] = temp[b + 1];
                }
                highReading = highReading + 30;
                byte[] addressBytes = BitConverter.GetBytes(highReading);
                // The bytes of the little-endian int are written in reverse (addressBytes[2],
                // addressBytes[1], addressBytes[0]) so the address goes out high byte first.
                start4[1] = addressBytes[2];
                start4[2] = addressBytes[1];
                start4[3] = addressBytes[0];
            }
            var tc = new FaultCode[10];
            int numOfFCds = 0;
            for (var q = 0; q < 10; q++)
            {
                // Only the first byte of each stored pair is used. Zero there means no code, and
                // non-zero ids are packed to the front of tc in read order.
                if (readPairs[q, 0] > 0)
                {
                    tc[numOfFCds].FaultId = readPairs[q, 0];
                    if (readPairs[q, 0] > 0)
                    {
                        numOfFCds++;
                    }
                }
            }
            var foundCodes = new FaultCode[numOfFCds];
            // The ids are packed into the first numOfFCds slots of tc, and foundCodes is filled
            // from those. Slots with no table match keep default values.
            for (var g = 0; g < numOfFCds; g++)
            {
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {
                    if (controlModule.PossibleFaultCodes[j].FaultId == tc[g].FaultId)
                    {
                        foundCodes[g].FaultId = tc[g].FaultId;
                        foundCodes[g].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        foundCodes[g].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        foundCodes[g].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                    }
                }
            }
            return foundCodes;
        }

        /// <summary>
        /// Find Fault Code in possible Faults
        /// </summary>
        /// <param name="faultcode">FaultCode to find</param>
        /// <returns>Fault code Found</returns>
        private FaultCode checkForID(uint faultcode)
        {
            //if faultcode found return faultcode found in the other model
            if (controlModule.FaultCodeConfig.PossibleFaultCodes.ContainsKey(faultcode))
            {
                // The dictionary key is tried first as given, then as returned by
                // SwitchEndianUInt32, and the first key found supplies the entry. When neither key
                // exists, a new FaultCode is returned, which lookForDesc treats as no match when
                // its FaultDesc is null.
                return controlModule.FaultCodeConfig.PossibleFaultCodes[faultcode];
            }
            //otherwise try to find the opposite endian version of it
            if (controlModule.FaultCodeConfig.PossibleFaultCodes.ContainsKey(StringFunctions.SwitchEndianUInt32(faultcode)))
            {
                return controlModule.FaultCodeConfig.PossibleFaultCodes[StringFunctions.SwitchEndianUInt32(faultcode)];
            }
            //or return the unmatching faultcode
            return new FaultCode();
        }


        /// <summary>
        /// Replaces an entry only when the lookup found a description, so unmatched codes stay as
        /// read. The whole entry is replaced, FaultId included, so a match under the swapped key
        /// leaves the table's id rather than the one read.
        /// </summary>
        private void lookForDesc(FaultCode[] faultCodes)
        {
            int i;
            for (i = 0; i < faultCodes.Length; i++)
            {
                FaultCode ff = checkForID(faultCodes[i].FaultId);
                if (ff.FaultDesc != null)
                {
                    faultCodes[i] = ff;
                }
            }
        }

        /// <summary>
        /// Ford ID 0A07 20 Codes
        /// </summary>
        /// <returns></returns>
        private FaultCode[] fordCodes2007()
        {
            // Sends a two-byte request with 0x00 in byte 1 and takes byte 1 of the reply as the
            // number of codes. It then repeats the request with byte 1 set to 1, 2 and so on up to
            // that count, taking byte 2 of each reply as an id. Example: a count of 2 sends the
            // request with 0x01 and then with 0x02. A first reply of one byte or less gives no
            // codes, and a later reply shorter than three bytes leaves its slot empty.
            var noCodes = new FaultCode[0];

            byte[] start1 =
                {
                    0x17, 0x00
                };
            var reccvdata = conn.SendRead(start1);
            if (reccvdata.Length > 1)
            {
                int count = reccvdata[1];
                var fc = new FaultCode[count];
                for (int i = 1; i <= count; i++)
                {
                    start1[1] = (byte)i;
                    byte[] reccvdata2 = conn.SendRead(start1);
                    // A reply shorter than 3 bytes holds no id and leaves the slot empty.
                    if (reccvdata2.Length > 2)
                    {
                        fc[i - 1].FaultId = reccvdata2[2];
                    }
                }
                for (int i = 0; i < fc.Length; i++)
                {
                    // Ids above 99 first get the ac.ff value. A table match below overwrites it,
                    // so only unmatched high ids keep it.
                    if (fc[i].FaultId > 99)
                    {
                        fc[i].FaultDesc = ac.ff();
                    }
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == fc[i].FaultId)
                        {
                            fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            break;
                        }
                    }
                }
                return fc;
            }
            return noCodes;
        }

        /// <summary>
        /// Read the fault count, then each fault code as a separate reply.
        /// </summary>
        /// <returns></returns>
        private FaultCode[] ReadFaultsSequential()
        {
            // Sends the first read command and takes byte 1 of the reply as the count. The codes
            // then arrive as further replies, one per code, collected with Read without sending
            // again; each id comes from bytes 1 and 2. Any reply shorter than 2 bytes abandons the
            // codes already read and returns an empty array.
            var noCodes = new FaultCode[0];
            byte[] reccvdata = conn.SendRead(controlModule.CommandReadFaults[0].command);
            if (reccvdata.Length < 2)
            {
                return noCodes;
            }
            int count = reccvdata[1];
            if (count == 0)
            {
                return noCodes;
            }
            var fc = new FaultCode[count];
            for (int i = 0; i < count; i++)
            {
                byte[] reccvdata2 = conn.Read();
                if (reccvdata2.Length < 2)
                {
                    return noCodes;
                }
                // On a little-endian host BitConverter reads bytes 1 and 2 low byte first, so 0x12
                // 0x34 gives 0x3412 before SwitchEndianUInt16 is applied.
                ushort id = BitConverter.ToUInt16(reccvdata2, 1);
                id = StringFunctions.SwitchEndianUInt16(id);
                fc[i].FaultId = id;
                // The scan does not stop at a match. With two-byte ids it also accepts the entry
                // equal to the re-swapped id, so the last matching entry in table order supplies
                // the fields.
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {
                    if (controlModule.PossibleFaultCodes[j].FaultId == id)
                    {
                        fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        fc[i].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                    }
                    else if (controlModule.FaultCodeByteLength == 2)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                        {
                            fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            fc[i].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                        }
                    }
                }
            }
            return fc;
        }

        /// <summary>
        /// Takes the count from faultData[start] but always starts packets at index 2, stepping
        /// FaultCodePacketLength. Each id goes through ProccessKWP for its table fields, the byte
        /// two past the id gives status text, and freeze frames are read when supported. Example:
        /// with packet length 4 and two-byte ids, the first id is in bytes 2 and 3 with status in
        /// byte 4, and the next id in bytes 6 and 7 with status in byte 8. Extra packets or a short
        /// tail throw; the exception is logged and the array is returned as filled.
        /// </summary>
        private FaultCode[] Ford29bCanFaultRead(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            // The count byte sets the array size, so a count of 0 gives no codes even if packets
            // follow.
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = id;
                    FaultCode match = ProccessKWP(id);
                    fc[counter].FaultDesc = match.FaultDesc;
                    fc[counter].AltCode = match.AltCode;
                    fc[counter].InfoLink = match.InfoLink;
                    fc[counter].Subtract = match.Subtract;
                    fc[counter].PCode = match.PCode;
                    fc[counter].FaultDesc += ProcessStatusByte(faultData[i + 2]);
                    if (controlModule.SupportsFreezeFrames)
                    {
                        // Passed by ref so that ReadFreezeFrames can set FrequencyCounter and
                        // AltCode on this very slot.
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception ex1)
            {
                logger.InfoException(k.bi(1365820908), ex1);
            }
            return fc;
        }

        private FaultCode[] K2000FaultRead()
        {
            return K2000FaultReadGENER();
        }

        /// <summary>
        /// One format key is handled from a single request with the shifted P-code layout, count at
        /// index 1 and swapEndian true. Every other format reads all configured commands through
        /// ReadAllType3Faults.
        /// </summary>
        private FaultCode[] K2000FaultReadTYPE3()
        {
            if (controlModule.FaultCodeFormat == k.bi(1365820878))
            {
                byte[] returnedFaultCodeData = conn.SendRead(controlModule.CommandReadFaults[0].command);
                return PCodeShiftedFaultRead(returnedFaultCodeData, 1, true);
            }
            return ReadAllType3Faults();
        }

        /// <summary>
        /// Splits a reply into (length - FaultCodeOffset) / FaultCodePacketLength packets, starting
        /// at FaultCodeOffset. Id bytes are read a further FaultCodeOffset past each packet start,
        /// falling back to the packet start only when that index would pass the end. Status text
        /// comes from the byte three past the packet start. Codes whose description is still empty
        /// after ProccessKWP and the status text are logged and dropped. Nothing here catches
        /// exceptions, so an out-of-range index reaches the caller.
        /// </summary>
        private FaultCode[] GenericFaultRead(byte[] faultData)
        {
            var noCodes = new FaultCode[0];

            if (faultData.Length == 0)
            {
                return noCodes;
            }
            if (faultData.Length + controlModule.FaultCodeOffset < controlModule.FaultCodePacketLength)
            {
                return noCodes;
            }

            // Example: offset 1, packet length 4, two-byte ids and 9 bytes give a count of 2. The
            // first packet uses id bytes 2 and 3 with status byte 4, and the second uses id bytes
            // 6 and 7 with status byte 8.
            int count = (faultData.Length - controlModule.FaultCodeOffset) / controlModule.FaultCodePacketLength;
            if (count == 0)
            {
                return noCodes;
            }

            var arrayFaultCodes = new List<FaultCode>();
            int counter = 0;
            int i;
            for (i = controlModule.FaultCodeOffset; i < faultData.Length; i = i + controlModule.FaultCodePacketLength)
            {
                var proccessBytes = new byte[controlModule.FaultCodePacketLength - 1];
                int j;

                for (j = 0; j < controlModule.FaultCodePacketLength - 1; j++)
                {
                    proccessBytes[j] = faultData[i + j];
                }

                var bytesForFC = new byte[controlModule.FaultCodeByteLength];
                for (j = 0; j < controlModule.FaultCodeByteLength; j++)
                {
                    // The test compares i+j+offset+1 with the length, so the offset index is used
                    // whenever it is a valid index. With 9 bytes, index 8 is used as it stands,
                    // and an index of 9 falls back to i+j.
                    bytesForFC[j] = (i + j + controlModule.FaultCodeOffset + 1) > faultData.Length ? faultData[i + j] : faultData[i + j + controlModule.FaultCodeOffset];
                }
                // code conversion to uint checks if word is effected by endian
                uint x = StringFunctions.ConvertBytestoUint(bytesForFC, true);
                FaultCode fc = ProccessKWP(x);
                fc.FaultDesc += FindforExtraStatus(faultData[i + 3]);
                // ProccessKWP leaves FaultDesc null when there is no match, but appending the
                // status string makes it non-null, so reading Length does not throw. An unmatched
                // id with empty status text gives length 0 and is skipped.
                if (fc.FaultDesc.Length > 0)
                {
                    arrayFaultCodes.Add(fc);
                }
                else
                {
                    logger.Info(k.bi(1365820888) + Convert.ToString(fc.FaultId, 16) + k.bi(1365820845));
                }
                counter++;
                // Stops after count packets, so a trailing partial packet is never read, even
                // though the loop test alone would reach it.
                if (counter == count)
                {
                    break;
                }
            }
            return arrayFaultCodes.ToArray();
        }

        /// <summary>
        ///     Process Type K2000 Faults 9141
        /// </summary>
        /// <param name="faultByte"></param>
        /// <returns></returns>
        private string FindforExtraStatus(byte faultByte)
        {
            // Maps a status byte to one ac value or to empty text. Up to 0x11: 0x00 gives ac.el;
            // 0x04, 0x08 and 0x0C give ac.em; 0x05, 0x09 and 0x0D give ac.en; 0x10 gives ac.eo;
            // 0x11 gives ac.ep. Above 0x11: 0x44, 0x45, 0x48, 0x49, 0x4C and 0x4D give ac.eq; 0x80
            // gives ac.er; 0x81 gives ac.es. Every other value, 0x01 to 0x03 included, ends in
            // empty text.
            if (faultByte <= 0x11)
            {
                if (faultByte == 0x00)
                {
                    return ac.el();
                }
                switch (faultByte)
                {
                    case 0x04:
                    case 0x08:
                    case 0x0C:
                        return ac.em();
                    case 0x05:
                    case 0x09:
                    case 0x0D:
                        return ac.en();
                    case 0x10:
                        return ac.eo();
                    case 0x11:
                        return ac.ep();
                    case 0x06:
                    case 0x07:
                    case 0x0A:
                    case 0x0B:
                    case 0x0E:
                    case 0x0F:
                        return string.Empty;
                }
            }
            else
                switch (faultByte)
                {
                    case 0x44:
                    case 0x45:
                    case 0x48:
                    case 0x49:
                    case 0x4C:
                    case 0x4D:
                        return ac.eq();
                    case 0x80:
                        return ac.er();
                    case 0x81:
                        return ac.es();
                    case 0x46:
                    case 0x47:
                    case 0x4A:
                    case 0x4B:
                        return string.Empty;
                }
            return string.Empty;
        }

        /// <summary>
        /// Decodes one reply into length / FaultCodePacketLength codes from index 0; unlike
        /// GenericFaultRead, the offset is not subtracted from the count. Id bytes are read a
        /// further FaultCodeOffset past each packet start and looked up through ProccessKWP. The
        /// byte three past the packet start is passed to ProccessType3 for status text. On an
        /// exception, the partly filled array is returned with its remaining slots at their
        /// defaults.
        /// </summary>
        private FaultCode[] TYPE3FaultRead(byte[] faultData)
        {
            logger.Info(k.bi(1365822040) + StringFunctions.ConvertBytesToHexString(faultData));
            var noCodes = new FaultCode[0];

            if (faultData.Length == 0)
            {
                return noCodes;
            }
            // A packet length of zero is replaced by 3 and written to the shared module, so later
            // reads of every kind also see 3. Left at zero, the count below would divide by zero.
            if (controlModule.FaultCodePacketLength == 0)
            {
                controlModule.FaultCodePacketLength = 3;
            }
            if (faultData.Length + controlModule.FaultCodeOffset < controlModule.FaultCodePacketLength)
            {
                return noCodes;
            }
            // Example: 12 bytes with packet length 4 give 3 codes. 13 bytes also give 3, and the
            // break on counter keeps the loop from a fourth pass.
            int count = (faultData.Length) / controlModule.FaultCodePacketLength;
            if (count == 0)
            {
                return noCodes;
            }
            var fc = new FaultCode[count];

            int counter = 0;
            try
            {
                for (int i = 0; i < faultData.Length; i = i + controlModule.FaultCodePacketLength)
                {
                    var proccessBytes = new byte[controlModule.FaultCodePacketLength - 1];
                    int j;

                    for (j = 0; j < controlModule.FaultCodePacketLength - 1; j++)
                    {
                        proccessBytes[j] = faultData[i + j];
                    }

                    var bytesForFC = new byte[controlModule.FaultCodeByteLength];
                    for (j = 0; j < controlModule.FaultCodeByteLength; j++)
                    {

                        bytesForFC[j] = (i + j + controlModule.FaultCodeOffset + 1) > faultData.Length ? faultData[i + j] : faultData[i + j + controlModule.FaultCodeOffset];
                    }
                    // code conversion to uint checks if word is effected by endian
                    uint x = StringFunctions.ConvertBytestoUint(bytesForFC, true);
                    FaultCode temp = ProccessKWP(x);
                    temp.FaultDesc += ProccessType3(faultData[i + 3]);
                    fc[counter] = temp;

                    counter++;
                    if (counter == count)
                    {
                        break;
                    }
                }
                return fc;
            }
            catch
            {
                if (fc != null)
                {
                    return fc;
                }
                return noCodes;
            }
        }

        /// <summary>
        /// Check possible fault codes for fault code.
        /// </summary>
        /// <param name="faultCode"></param>
        /// <returns></returns>
        private FaultCode ProccessKWP(uint faultCode)
        {
            // Builds a code with the given id and copies description, link, alternate code and
            // Subtract from the last matching table entry, since the scan never breaks. When the
            // copied AltCode is non-null, the description gets ac.fe, a k.bi value and the decimal
            // id appended, formatted with the invariant culture; for id 291 it ends with 291. With
            // no match, only FaultId is set and FaultDesc stays null.
            var tobeReturned = new FaultCode { FaultId = faultCode };
            foreach (FaultCode fc in controlModule.PossibleFaultCodes)
            {
                if (fc.FaultId == faultCode)
                {
                    tobeReturned.FaultDesc = fc.FaultDesc;
                    tobeReturned.InfoLink = fc.InfoLink;
                    tobeReturned.AltCode = fc.AltCode;
                    tobeReturned.Subtract = fc.Subtract;
                    if (tobeReturned.AltCode != null)
                        tobeReturned.FaultDesc = tobeReturned.FaultDesc + ac.fe() + k.bi(1365822006) + tobeReturned.FaultId.ToString(CultureInfo.InvariantCulture);
                }
            }
            return tobeReturned;
        }

        /// <summary>
        /// Sends every command in CommandReadFaults in order, decodes each reply with
        /// GenericFaultRead, and concatenates the codes in command order. total always equals
        /// faultCodes.Count, so the copy fills the result exactly. An exception from any one decode
        /// propagates and discards the codes from the other commands.
        /// </summary>
        private FaultCode[] K2000FaultReadGENER()
        {
            var faultCodes = new List<FaultCode>();
            int total = 0;
            for (int i = 0; i < controlModule.CommandReadFaults.Length; i++)
            {
                byte[] command = controlModule.CommandReadFaults[i].command;
                // Each reply passes through Calcs.RemoveResponseByLength with 3 first, and
                // FaultCodeOffset in GenericFaultRead counts from the start of what that returns.
                byte[] faultData = Calcs.RemoveResponseByLength(conn.SendRead(command), 3);
                FaultCode[] codes = GenericFaultRead(faultData);
                total += codes.Length;
                faultCodes.AddRange(codes);
            }
            var result = new FaultCode[total];
            for (int i = 0; i < faultCodes.Count; i++)
            {
                result[i] = faultCodes[i];
            }
            return result;
        }

        /// <summary>
        /// Follows the same sequence as K2000FaultReadGENER with TYPE3FaultRead as the decoder.
        /// TYPE3FaultRead catches its own exceptions, so one bad reply does not stop the other
        /// commands.
        /// </summary>
        private FaultCode[] ReadAllType3Faults()
        {
            var faultCodes = new List<FaultCode>();
            int total = 0;
            for (int i = 0; i < controlModule.CommandReadFaults.Length; i++)
            {
                byte[] command = controlModule.CommandReadFaults[i].command;
                byte[] faultData = Calcs.RemoveResponseByLength(conn.SendRead(command), 3);
                FaultCode[] codes = TYPE3FaultRead(faultData);
                total += codes.Length;
                faultCodes.AddRange(codes);
            }
            var result = new FaultCode[total];
            for (int i = 0; i < faultCodes.Count; i++)
            {
                result[i] = faultCodes[i];
            }
            return result;
        }

        /// <summary>
        /// Picks one of three freeze-frame builders by FreezeFrameType; any other type gives an
        /// empty array without sending. Each builder sends its own request, using faultData as the
        /// id bytes.
        /// </summary>
        private PFreezeFrame[] ReadUdsFreezeFrames(byte[] faultData)
        {
            string freezeFrameType = controlModule.FreezeFrameType;
            if (freezeFrameType == k.bi(1365822014))
            {
                return ReadFreezeFrameFull(faultData);
            }
            if (freezeFrameType == k.bi(1365821964))
            {
                return ReadFreezeFrameBasic(faultData);
            }
            if (freezeFrameType == k.bi(1365819943))
            {
                return ReadFreezeFrameExtended(faultData);
            }
            return new PFreezeFrame[0];
        }

        /// <summary>
        /// Sends a fixed six-byte request with faultData copied in from index 2 and passes the
        /// reply through Calcs.RemoveResponseByLength with 3. A reply shorter than 25 bytes gives a
        /// one-element array whose frame is still the default. Otherwise fixed offsets fill a
        /// 43-slot value array, advancing index after each entry, so leaving out the date and time
        /// shifts every later entry up two slots. Slots that are not reached keep their defaults.
        /// </summary>
        private PFreezeFrame[] ReadFreezeFrameExtended(byte[] faultData)
        {
            var frames = new PFreezeFrame[1];
            var frame = new PFreezeFrame();
            var values = new PFreezeFrameValue[43];
            values[0].descriptions = k.bi(1365821978);
            byte[] command = { 0x19, 0x06, 0x00, 0x00, 0x00, 0xFF };
            // CopyTo writes faultData from index 2, over the three zero bytes and, for four-byte
            // input, over the final 0xFF. More than four bytes throws ArgumentException.
            faultData.CopyTo(command, 2);
            byte[] reply = Calcs.RemoveResponseByLength(conn.SendRead(command), 3);
            int index = 1;
            if (reply.Length < 25)
            {
                return frames;
            }

            // Bytes 8, 9 and 10 go into positions 2, 1 and 0 with position 3 set to zero, and
            // ConvertBytestoUint is called with false.
            var odometer = new byte[4];
            odometer[3] = 0;
            odometer[2] = reply[8];
            odometer[1] = reply[9];
            odometer[0] = reply[10];
            values[index].descriptions = k.bi(1365822200);
            values[index].currentValue = StringFunctions.ConvertBytestoUint(odometer, false).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822161);

            var dateBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                dateBytes[i] = reply[i + 13];
            }
            // Four 0xFF bytes mean there is no stamp. The date and time entries are then left out
            // entirely rather than shown empty.
            if (!(dateBytes[0] == 0xFF & dateBytes[1] == 0xFF & dateBytes[2] == 0xFF & dateBytes[3] == 0xFF))
            {
                DateTime stamp = StringFunctions.ByteArrayToDateTimeUDS(dateBytes);
                values[index].descriptions = k.bi(1365822168);
                values[index++].currentValue = stamp.Date.ToShortDateString();
                values[index].descriptions = k.bi(1365822117);
                values[index++].currentValue = stamp.TimeOfDay.ToString();
            }

            values[index].descriptions = k.bi(1365822126);
            values[index++].currentValue = Convert.ToString(reply[6]);
            values[index].descriptions = k.bi(1365822143);
            values[index++].currentValue = Convert.ToString(reply[5]);
            values[index].descriptions = k.bi(1365822307);
            values[index++].currentValue = Convert.ToString(reply[7]);
            // This entry has only a description, but index still advances, so the next value lands
            // one slot later.
            values[index++].descriptions = k.bi(1365822330);

            values[index].descriptions = k.bi(1365822296);
            // Bytes 18 and 19 are read with BitConverter, passed through SwitchEndianUInt16,
            // multiplied by 0.25 and truncated by the ushort cast. A word of 3202 gives 800.5,
            // stored as 800.
            ushort engineSpeed = (ushort)(StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(reply, 18)) * 0.25);
            values[index].currentValue = engineSpeed.ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822253);

            values[index].descriptions = k.bi(1365822263);
            // reply[20] is multiplied by 0.39215687 and rounded by Calcs.RoundOff to one place:
            // 128 gives 50.196, shown as 50.2, and 255 gives 100.
            values[index].currentValue = Calcs.RoundOff(reply[20] * 0.39215687, 1);
            values[index++].units = k.bi(1365822223);

            values[index].descriptions = k.bi(1365822231);
            values[index].currentValue = Convert.ToUInt32(reply[21]).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822443);

            values[index].descriptions = k.bi(1365822452);
            // This entry and the next subtract 40 from their byte; 90 gives 50.
            values[index].currentValue = (reply[22] - 40u).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822414);

            values[index].descriptions = k.bi(1365822425);
            values[index].currentValue = (reply[23] - 40).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822414);

            values[index].descriptions = k.bi(1365822388);
            // reply[24] is multiplied by 10, so 35 gives 350.
            values[index].currentValue = (reply[24] * 10u).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822353);

            values[index].descriptions = k.bi(1365822362);
            // Bytes 25 and 26 are read as a word through SwitchEndianUInt16 and multiplied by
            // 0.001. A word of 12345 gives 12.345, with the invariant culture's decimal point.
            double voltage = StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(reply, 25)) * 0.001;
            values[index].currentValue = voltage.ToString(CultureInfo.InvariantCulture);
            values[index].units = k.bi(1365821556);

            frame.freezeFrameValues = values;
            frames[0] = frame;
            return frames;
        }

        /// <summary>
        /// Builds only the first part of the extended layout: the odometer bytes, the optional date
        /// and time, and the raw bytes 6, 5 and 7. It uses the same request and the same 25-byte
        /// minimum.
        /// </summary>
        private PFreezeFrame[] ReadFreezeFrameBasic(byte[] faultData)
        {
            var frames = new PFreezeFrame[1];
            var frame = new PFreezeFrame();
            var values = new PFreezeFrameValue[43];
            values[0].descriptions = k.bi(1365821978);
            byte[] command = { 0x19, 0x06, 0x00, 0x00, 0x00, 0xFF };
            faultData.CopyTo(command, 2);
            byte[] reply = Calcs.RemoveResponseByLength(conn.SendRead(command), 3);
            int index = 1;
            if (reply.Length < 25)
            {
                return frames;
            }

            var odometer = new byte[4];
            odometer[3] = 0;
            odometer[2] = reply[8];
            odometer[1] = reply[9];
            odometer[0] = reply[10];
            values[index].descriptions = k.bi(1365822200);
            values[index].currentValue = StringFunctions.ConvertBytestoUint(odometer, false).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822161);

            var dateBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                dateBytes[i] = reply[i + 13];
            }
            if (!(dateBytes[0] == 0xFF & dateBytes[1] == 0xFF & dateBytes[2] == 0xFF & dateBytes[3] == 0xFF))
            {
                DateTime stamp = StringFunctions.ByteArrayToDateTimeUDS(dateBytes);
                values[index].descriptions = k.bi(1365822168);
                values[index++].currentValue = stamp.Date.ToShortDateString();
                values[index].descriptions = k.bi(1365822117);
                values[index++].currentValue = stamp.TimeOfDay.ToString();
            }

            values[index].descriptions = k.bi(1365822126);
            values[index++].currentValue = Convert.ToString(reply[6]);
            values[index].descriptions = k.bi(1365822143);
            values[index++].currentValue = Convert.ToString(reply[5]);
            values[index].descriptions = k.bi(1365822307);
            values[index].currentValue = Convert.ToString(reply[7]);

            frame.freezeFrameValues = values;
            frames[0] = frame;
            return frames;
        }

        /// <summary>
        /// Builds the same entries from the same offsets, in the same order, as
        /// ReadFreezeFrameExtended; the two differ only in which FreezeFrameType key selects them.
        /// </summary>
        private PFreezeFrame[] ReadFreezeFrameFull(byte[] faultData)
        {
            var frames = new PFreezeFrame[1];
            var frame = new PFreezeFrame();
            var values = new PFreezeFrameValue[43];
            values[0].descriptions = k.bi(1365821978);
            byte[] command = { 0x19, 0x06, 0x00, 0x00, 0x00, 0xFF };
            faultData.CopyTo(command, 2);
            byte[] reply = Calcs.RemoveResponseByLength(conn.SendRead(command), 3);
            int index = 1;
            if (reply.Length < 25)
            {
                return frames;
            }

            var odometer = new byte[4];
            odometer[3] = 0;
            odometer[2] = reply[8];
            odometer[1] = reply[9];
            odometer[0] = reply[10];
            values[index].descriptions = k.bi(1365822200);
            values[index].currentValue = StringFunctions.ConvertBytestoUint(odometer, false).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822161);

            var dateBytes = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                dateBytes[i] = reply[i + 13];
            }
            if (!(dateBytes[0] == 0xFF & dateBytes[1] == 0xFF & dateBytes[2] == 0xFF & dateBytes[3] == 0xFF))
            {
                DateTime stamp = StringFunctions.ByteArrayToDateTimeUDS(dateBytes);
                values[index].descriptions = k.bi(1365822168);
                values[index++].currentValue = stamp.Date.ToShortDateString();
                values[index].descriptions = k.bi(1365822117);
                values[index++].currentValue = stamp.TimeOfDay.ToString();
            }

            values[index].descriptions = k.bi(1365822126);
            values[index++].currentValue = Convert.ToString(reply[6]);
            values[index].descriptions = k.bi(1365822143);
            values[index++].currentValue = Convert.ToString(reply[5]);
            values[index].descriptions = k.bi(1365822307);
            values[index++].currentValue = Convert.ToString(reply[7]);
            values[index++].descriptions = k.bi(1365822330);

            values[index].descriptions = k.bi(1365822296);
            ushort engineSpeed = (ushort)(StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(reply, 18)) * 0.25);
            values[index].currentValue = engineSpeed.ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822253);

            values[index].descriptions = k.bi(1365822263);
            values[index].currentValue = Calcs.RoundOff(reply[20] * 0.39215687, 1);
            values[index++].units = k.bi(1365822223);

            values[index].descriptions = k.bi(1365822231);
            values[index].currentValue = Convert.ToUInt32(reply[21]).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822443);

            values[index].descriptions = k.bi(1365822452);
            values[index].currentValue = (reply[22] - 40u).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822414);

            values[index].descriptions = k.bi(1365822425);
            values[index].currentValue = (reply[23] - 40).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822414);

            values[index].descriptions = k.bi(1365822388);
            values[index].currentValue = (reply[24] * 10u).ToString(CultureInfo.InvariantCulture);
            values[index++].units = k.bi(1365822353);

            values[index].descriptions = k.bi(1365822362);
            double voltage = StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(reply, 25)) * 0.001;
            values[index].currentValue = voltage.ToString(CultureInfo.InvariantCulture);
            values[index].units = k.bi(1365821556);

            frame.freezeFrameValues = values;
            frames[0] = frame;
            return frames;
        }

        /// <summary>
        /// Chooses the UDS layout by FaultCodeFormat. One key reads ids with a direct lookup. Two
        /// keys compare the table with a swapped id. One key matches by P-code text. One key
        /// discards faultData and reads TYPE3 codes afresh. Anything else uses SwappedIdFaultRead.
        /// </summary>
        private FaultCode[] UdsFaultRead(byte[] faultData)
        {
            string format = controlModule.FaultCodeFormat;
            if (format == k.bi(1365820145))
            {
                return UdsStatusFaultRead(faultData, 1, false);
            }
            if (format == k.bi(1365821564) || format == k.bi(1365821515))
            {
                return UdsStatusFaultRead(faultData, 1, true);
            }
            if (format == k.bi(1365821529))
            {
                return PCodeFaultRead(faultData, 1, true);
            }
            if (format == k.bi(1365820132))
            {
                return K2000FaultReadTYPE3();
            }
            return SwappedIdFaultRead(faultData, 1);
        }

        /// <summary>
        /// Takes the count from faultData[start] and reads packets from index 2. The first
        /// FaultCodeByteLength bytes of each packet, with the rest of the three-byte buffer left
        /// zero, give both a P-code string and a numeric id. The table is matched on the P-code
        /// string, the last match wins, and it overwrites PCode with the table's. The byte two past
        /// the packet start gives status text, freeze frames are read if supported, and any
        /// exception returns the array as filled so far.
        /// </summary>
        private FaultCode[] PCodeFaultRead(byte[] faultData, int start, bool swapEndian)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var codeBytes = new byte[3];
                    for (int j = 0; j < controlModule.FaultCodeByteLength; j++)
                    {
                        codeBytes[j] = faultData[j + i];
                    }
                    // ConvertBytesToPCode and ConvertBytestoUint read the same three bytes,
                    // including the zeros past FaultCodeByteLength.
                    string pCode = StringFunctions.ConvertBytesToPCode(codeBytes);
                    uint id = StringFunctions.ConvertBytestoUint(codeBytes, swapEndian);
                    fc[counter].PCode = pCode;
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].PCode == pCode)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            fc[counter].PCode = controlModule.PossibleFaultCodes[j].PCode;
                            fc[counter].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                        }
                    }
                    fc[counter].FaultDesc += ProcessStatusByte(faultData[i + 2]);
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    // PCode is cut to five characters only after the freeze-frame read, so
                    // ReadFreezeFrames sees the code before it is shortened.
                    if (fc[counter].PCode.Length > 5)
                    {
                        fc[counter].PCode = fc[counter].PCode.Substring(0, 5);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Walks packets the same way as PCodeFaultRead, but the numeric id is shifted right by 8
        /// bits before use. The table is matched on that id, and the first match wins. Example: a
        /// value of 0x123400 from ConvertBytestoUint becomes id 0x1234.
        /// </summary>
        private FaultCode[] PCodeShiftedFaultRead(byte[] faultData, int start, bool swapEndian)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var codeBytes = new byte[3];
                    for (int j = 0; j < controlModule.FaultCodeByteLength; j++)
                    {
                        codeBytes[j] = faultData[j + i];
                    }
                    string pCode = StringFunctions.ConvertBytesToPCode(codeBytes);
                    uint id = StringFunctions.ConvertBytestoUint(codeBytes, swapEndian);
                    fc[counter].PCode = pCode;
                    fc[counter].FaultId = id >> 8;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == fc[counter].FaultId)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            fc[counter].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                            break;
                        }
                    }
                    fc[counter].FaultDesc += ProcessStatusByte(faultData[i + 2]);
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    if (fc[counter].PCode.Length > 5)
                    {
                        fc[counter].PCode = fc[counter].PCode.Substring(0, 5);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Treats everything after the first two bytes as consecutive two-byte ids, with count
        /// (length - 2) / 2: 7 bytes give ids at indexes 2-3 and 4-5, and the last byte is ignored.
        /// Each id is matched to the first table entry. ProcessStatusByte receives the first byte
        /// of the word just read, because position has already moved past it. No count byte is
        /// read, and a reply of three bytes or less gives no codes.
        /// </summary>
        private FaultCode[] WordFaultRead(byte[] faultData)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            int count = (faultData.Length - 2) / 2;
            var fc = new FaultCode[count];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            try
            {
                int position = 2;
                for (int i = 0; i < count; i++)
                {
                    ushort id = StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(faultData, position));
                    position += 2;
                    fc[i].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            fc[i].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                            break;
                        }
                    }
                    fc[i].FaultDesc += ProcessStatusByte(faultData[position - 2]);
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[i].FreezeFrames = ReadFreezeFrames(ref fc[i]);
                    }
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Takes the count from faultData[start] and reads packets from index 2. The id is the word
        /// read through BitConverter and SwitchEndianUInt16, or the single byte, at the packet
        /// start. The stored FaultId is that id, while the table lookup uses SwitchEndianUInt32 of
        /// it when swapLookup is true. The first matching entry supplies the fields, the byte two
        /// past the id gives status text, and freeze frames are read if supported.
        /// </summary>
        private FaultCode[] UdsStatusFaultRead(byte[] faultData, int start, bool swapLookup)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id = controlModule.FaultCodeByteLength == 2
                        ? StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(faultData, i))
                        : Convert.ToUInt16(faultData[i]);
                    fc[counter].FaultId = id;
                    // SwitchEndianUInt32 is applied to the 16-bit id widened to 32 bits, so the
                    // table is compared with a 32-bit transformed value, not with the 16-bit swap
                    // used by the other decoders.
                    uint lookupId = swapLookup ? StringFunctions.SwitchEndianUInt32(id) : id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == lookupId)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            fc[counter].Subtract = controlModule.PossibleFaultCodes[j].Subtract;
                            break;
                        }
                    }
                    fc[counter].FaultDesc += ProcessStatusByte(faultData[i + 2]);
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Drops the first byte and splits the rest into packets of FaultCodePacketLength, taking
        /// each packet's first byte as the id with fields from the last matching table entry.
        /// Example: packet length 2 and bytes h 05 s 07 s give ids 5 and 7. A trailing partial
        /// packet runs the index past the array, and the exception empties the whole result: h 05 s
        /// 07 s 09 gives no codes.
        /// </summary>
        private FaultCode[] SingleByteFaultRead(byte[] faultData)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var data = new byte[faultData.Length - 1];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = faultData[i + 1];
            }
            var fc = new FaultCode[data.Length / controlModule.FaultCodePacketLength];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 0; i < data.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id = Convert.ToUInt16(data[i]);
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return noCodes;
            }
            return fc;
        }

        /// <summary>
        /// GMLAN301 ID33 Fault CodeGetter
        /// </summary>
        /// <returns></returns>
        private FaultCode[] GMLAN301ID33(byte[] faultData, int start)
        {
            // Ignores both parameters and sends its own requests: first a two-byte request with
            // 0x00 in byte 1, whose reply byte 1 is the count, then the same request with byte 1
            // set to 1 up to that count. Byte 3 of each reply longer than four bytes is the id,
            // and shorter replies leave their slot at its default. The last matching table entry
            // supplies the fields.
            FaultCode[] noCodes = new FaultCode[0];
            byte[] start1 =
                {
                    0xA0, 0x00
                };

            byte[] reccvdata = conn.SendRead(start1);
            if (reccvdata.Length < 3)
            {
                return noCodes;
            }
            var fc = new FaultCode[reccvdata[1]];
            for (int i = 0; i < reccvdata[1]; i++)
            {
                byte[] start2 =
                    {
                        0xA0, 0x00
                    };
                start2[1] = (byte)(i + 1);
                byte[] reccvdata2 = conn.SendRead(start2);
                if (reccvdata2.Length > 4)
                {
                    byte x = reccvdata2[3];
                    fc[i].FaultId = x;

                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == x)
                        {
                            fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                }
            }
            return fc;
        }

        /// <summary>
        /// Select the fault code decoder for the configured fault code format.
        /// </summary>
        private FaultCode[] K2000Read(byte[] faultData, int start)
        {
            // Formats are compared in the order written and the first equal one wins; two keys and
            // the fallback all use K2000ReadStandard. start is used as a count index only by
            // K2000ReadStandard and CountedFaultRead, and the other decoders fix their own
            // positions. fordCodes2007 and GMLAN301ID33 send their own requests instead of reading
            // faultData, and fordSingles sends one request before decoding.
            string format = controlModule.FaultCodeFormat;
            if (format == k.bi(1365820113)) return K2000ReadStandard(faultData, start);
            if (format == k.bi(1365821474)) return SingleByteFaultRead(faultData);
            if (format == k.bi(1365821487)) return GMLAN301ID33(faultData, start);
            if (format == k.bi(1365821501)) return K2000ReadStandard(faultData, start);
            if (format == k.bi(1365821451)) return CountedFaultRead(faultData, start);
            if (format == k.bi(1365820638)) return HeaderFCFaultRead(faultData);
            if (format == k.bi(1365820078)) return OffsetFaultRead(faultData);
            if (format == k.bi(1365821469)) return standardFA1(faultData);
            if (format == k.bi(1365821671)) return K30Heading48RHWB(faultData);
            if (format == k.bi(1365820042)) return SwappedFaultRead(faultData, 1, false);
            if (format == k.bi(1365821693)) return SwappedFaultRead(faultData, 1, true);
            if (format == k.bi(1365821649)) return SwappedIdFaultRead(faultData, 1);
            if (format == k.bi(1365821603)) return fordCodes2007();
            if (format == k.bi(1365821618)) return fordSingles(faultData);
            if (format == k.bi(1365821578)) return BitmaskFaultRead(faultData);
            if (format == k.bi(1365820123)) return TypePcodeFaultRead(faultData, 1);
            if (format == k.bi(1365820092)) return FreezeFrameFaultRead(faultData, 1);
            return K2000ReadStandard(faultData, start);
        }

        /// <summary>
        /// A one-byte reply triggers one fresh request, with its header stripped, before decoding.
        /// The count comes from faultData[start], and a reply of two bytes or less, or a zero
        /// count, gives no codes. Each three-byte packet from index 2 gives an id and a status byte
        /// decoded as in ProcessTypePcode. The stored FaultId keeps only the low 12 bits, while the
        /// table is matched on the full id: 0x4123 is stored as 0x0123 but compared as 0x4123. A
        /// short trailing packet throws, returning the codes filled so far.
        /// </summary>
        private FaultCode[] TypePcodeFaultRead(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length == 1)
            {
                faultData = StringFunctions.RemoveResponseHeaderKwp2000(conn.SendRead(controlModule.CommandReadFaults[0].command));
            }
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (faultData.Length <= 2)
            {
                return noCodes;
            }
            if (faultData[start] == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var data = new byte[3];
                    for (int j = 0; j < 3; j++)
                    {
                        data[j] = faultData[j + i];
                    }
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = (ushort)(id & 0x0FFF);
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }

                    byte failStatus = (byte)(data[2] & 0x0F);
                    if (failStatus == 0x00) fc[counter].FaultDesc += ac.ft();
                    if (failStatus == 0x01) fc[counter].FaultDesc += ac.gc();
                    if (failStatus == 0x02) fc[counter].FaultDesc += ac.gd();
                    if (failStatus == 0x03) fc[counter].FaultDesc += ac.fs();
                    if (failStatus == 0x04) fc[counter].FaultDesc += ac.fv();
                    if (failStatus == 0x05) fc[counter].FaultDesc += ac.fu();
                    if (failStatus == 0x06) fc[counter].FaultDesc += ac.ga();
                    if (failStatus == 0x07) fc[counter].FaultDesc += ac.gb();
                    if (failStatus == 0x08) fc[counter].FaultDesc += ac.fr();
                    if (failStatus == 0x09) fc[counter].FaultDesc += ac.fy();
                    if (failStatus == 0x0A) fc[counter].FaultDesc += ac.fx();
                    if (failStatus == 0x0B) fc[counter].FaultDesc += ac.fw();
                    if (failStatus == 0x0C) fc[counter].FaultDesc += ac.fp();
                    if (failStatus == 0x0D) fc[counter].FaultDesc += ac.fz();
                    if (failStatus == 0x0E) fc[counter].FaultDesc += ac.gc();
                    if (failStatus == 0x0F) fc[counter].FaultDesc += ac.fq();
                    if (failStatus == 0x10) fc[counter].FaultDesc += ac.fo();

                    if ((data[2] & 0x10) == 0x10)
                    {
                        fc[counter].FaultDesc += ac.gg();
                    }
                    else
                    {
                        fc[counter].FaultDesc += ac.gh();
                    }
                    if ((data[2] & 0x40) == 0x40)
                    {
                        fc[counter].FaultDesc += ac.ge();
                    }
                    else
                    {
                        fc[counter].FaultDesc += ac.gf();
                    }
                    if ((data[2] & 0x80) == 0x80)
                    {
                        fc[counter].FaultDesc += ac.gi();
                    }
                    else
                    {
                        fc[counter].FaultDesc += ac.gj();
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Takes the count from faultData[start] and reads packets from index 2. The id is kept
        /// exactly as BitConverter read it, while the table is matched against SwitchEndianUInt16
        /// of it, so on a little-endian host bytes 0x12 0x34 are stored as 0x3412. The last
        /// matching entry supplies the fields. When freeze frames are supported, the packet's first
        /// three bytes go to ReadPFreezeFrames. A packet running past the end throws, and the
        /// partly filled array is returned.
        /// </summary>
        private FaultCode[] FreezeFrameFaultRead(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var frameBytes = new byte[3];
                    for (int j = 0; j < 3; j++)
                    {
                        frameBytes[j] = faultData[j + i];
                    }
                    ushort id = controlModule.FaultCodeByteLength == 2 ? BitConverter.ToUInt16(faultData, i) : Convert.ToUInt16(faultData[i]);
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].PFreezeFrames = ReadPFreezeFrames(frameBytes);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Uses the same layout as FreezeFrameFaultRead, with two differences. A reply starting
        /// 0x7F gives no codes. Unless keepRawId is true, the stored FaultId is replaced by
        /// SwitchEndianUInt16 of the raw value after the lookup and the freeze-frame read. With
        /// keepRawId true, the id stays exactly as BitConverter read it.
        /// </summary>
        private FaultCode[] SwappedFaultRead(byte[] faultData, int start, bool keepRawId)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length != 0)
            {
                if (faultData[0] == 0x7F)
                {
                    return noCodes;
                }
            }
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var frameBytes = new byte[3];
                    for (int j = 0; j < 3; j++)
                    {
                        frameBytes[j] = faultData[j + i];
                    }
                    ushort id = controlModule.FaultCodeByteLength == 2 ? BitConverter.ToUInt16(faultData, i) : Convert.ToUInt16(faultData[i]);
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].PFreezeFrames = ReadPFreezeFrames(frameBytes);
                    }
                    // The swap comes after ReadPFreezeFrames, which uses the packet bytes rather
                    // than FaultId, so this order does not change the frame request.
                    if (!keepRawId)
                    {
                        id = StringFunctions.SwitchEndianUInt16(id);
                        fc[counter].FaultId = id;
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Stores SwitchEndianUInt16 of the raw value from the start and matches the table on that
        /// same swapped value. This gives the same ids as SwappedFaultRead with keepRawId false,
        /// but without the 0x7F check.
        /// </summary>
        private FaultCode[] SwappedIdFaultRead(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    var frameBytes = new byte[3];
                    for (int j = 0; j < 3; j++)
                    {
                        frameBytes[j] = faultData[j + i];
                    }
                    ushort rawId = controlModule.FaultCodeByteLength == 2 ? BitConverter.ToUInt16(faultData, i) : Convert.ToUInt16(faultData[i]);
                    ushort id = StringFunctions.SwitchEndianUInt16(rawId);
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(rawId))
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].PFreezeFrames = ReadPFreezeFrames(frameBytes);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Only one FreezeFrameType key produces data; any other type gives an empty array without
        /// sending anything.
        /// </summary>
        private PFreezeFrame[] ReadPFreezeFrames(byte[] faultBytes)
        {
            if (controlModule.FreezeFrameType == k.bi(1365821596))
            {
                return ReadPFreezeFrameData(faultBytes);
            }
            return new PFreezeFrame[0];
        }

        /// <summary>
        /// Sends a four-byte request whose bytes 1 to 3 are the packet bytes; more than three bytes
        /// would throw from CopyTo. The reply passes through RemoveResponseHeaderAndAckKwp2000 and
        /// must be at least 61 bytes, or an empty array comes back. Values are read from fixed
        /// offsets into a 43-slot array. Multi-byte fields use BitConverter directly, so they
        /// follow host byte order with no swap, and slots after 41 keep their defaults.
        /// </summary>
        private PFreezeFrame[] ReadPFreezeFrameData(byte[] faultBytes)
        {
            var frames = new PFreezeFrame[0];
            byte[] command = { 0x17, 0x00, 0x00, 0x00 };
            faultBytes.CopyTo(command, 1);
            byte[] reply = StringFunctions.RemoveResponseHeaderAndAckKwp2000(conn.SendRead(command));
            if (reply.Length < 61)
            {
                return frames;
            }
            frames = new PFreezeFrame[1];
            var frame = new PFreezeFrame();
            var values = new PFreezeFrameValue[43];

            values[0].descriptions = k.bi(1365821809);
            int lowNibble = reply[2] & 0x0F;
            int highNibble = reply[2] >> 4;
            // The low nibble of byte 2 picks a k.bi value only for 1, 2, 4 and 8. Any other
            // nibble, including combinations of those bits, gets the default value.
            switch (lowNibble)
            {
                case 1:
                    values[0].currentValue = k.bi(1365821764);
                    break;
                case 2:
                    values[0].currentValue = k.bi(1365821787);
                    break;
                case 4:
                    values[0].currentValue = k.bi(1365821741);
                    break;
                case 8:
                    values[0].currentValue = k.bi(1365821758);
                    break;
                default:
                    values[0].currentValue = k.bi(1365821712);
                    break;
            }

            values[1].descriptions = k.bi(1365821936);
            // Bits 1, 4 and 8 of the high nibble each choose one of two k.bi values; bit 2 is not
            // read.
            values[1].currentValue = (highNibble & 1) == 1 ? k.bi(1365821909) : k.bi(1365821888);
            values[2].descriptions = k.bi(1365821861);
            values[2].currentValue = (highNibble & 4) == 4 ? k.bi(1365821838) : k.bi(1365821878);
            values[3].descriptions = k.bi(1365823074);
            values[3].currentValue = (highNibble & 8) == 8 ? k.bi(1365823040) : k.bi(1365823094);
            values[4].descriptions = k.bi(1365823051);
            values[4].currentValue = BitConverter.ToUInt16(reply, 3).ToString(CultureInfo.InvariantCulture);
            values[5].descriptions = k.bi(1365823070);
            values[5].currentValue = StringFunctions.ConvertBytesToHexStringPart(reply, 6, 1);
            values[6].descriptions = k.bi(1365823026);
            values[6].currentValue = StringFunctions.ConvertBytesToHexStringPart(reply, 7, 1);
            values[7].descriptions = k.bi(1365822986);
            values[7].currentValue = StringFunctions.ConvertBytesToHexStringPart(reply, 8, 1);
            values[8].descriptions = k.bi(1365823200);
            values[8].currentValue = StringFunctions.ConvertBytesToHexStringPart(reply, 9, 1);
            values[9].descriptions = k.bi(1365823171);
            values[9].currentValue = BitConverter.ToUInt16(reply, 10).ToString(CultureInfo.InvariantCulture);
            values[10].descriptions = k.bi(1365823195);
            values[10].currentValue = BitConverter.ToUInt16(reply, 14).ToString(CultureInfo.InvariantCulture);
            values[11].descriptions = k.bi(1365823160);
            values[11].currentValue = BitConverter.ToUInt16(reply, 16).ToString(CultureInfo.InvariantCulture);
            values[12].descriptions = k.bi(1365823128);
            values[12].currentValue = Convert.ToInt32(reply[17]).ToString(CultureInfo.InvariantCulture);
            values[13].descriptions = k.bi(1365823343);
            values[13].currentValue = Convert.ToInt32(reply[18]).ToString(CultureInfo.InvariantCulture);
            values[14].descriptions = k.bi(1365823301);
            values[14].currentValue = Convert.ToInt32(reply[19]).ToString(CultureInfo.InvariantCulture);
            values[15].descriptions = k.bi(1365823321);
            values[15].currentValue = Convert.ToInt32(reply[20]).ToString(CultureInfo.InvariantCulture);
            values[16].descriptions = k.bi(1365823281);
            // Integer arithmetic is used throughout: byte * 100 / 255 truncates, so 128 gives 50
            // and 255 gives 100.
            values[16].currentValue = (Convert.ToInt32(reply[21]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[16].units = k.bi(1365822223);
            values[17].descriptions = k.bi(1365823245);
            values[17].currentValue = (Convert.ToInt32(reply[22]) - 40).ToString(CultureInfo.InvariantCulture);
            values[17].units = k.bi(1365822414);
            values[18].descriptions = k.bi(1365823468);
            // 100 * (byte - 128) / 128 is centred on 128: 192 gives 50, 64 gives -50 and 128 gives
            // 0, with integer truncation toward zero.
            values[18].currentValue = (100 * (Convert.ToInt32(reply[23]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[18].units = k.bi(1365822223);
            values[19].descriptions = k.bi(1365823440);
            values[19].currentValue = (100 * (Convert.ToInt32(reply[24]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[19].units = k.bi(1365822223);
            values[20].descriptions = k.bi(1365823413);
            values[20].currentValue = (100 * (Convert.ToInt32(reply[25]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[20].units = k.bi(1365822223);
            values[21].descriptions = k.bi(1365823385);
            values[21].currentValue = (100 * (Convert.ToInt32(reply[26]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[21].units = k.bi(1365822223);
            values[22].descriptions = k.bi(1365822586);
            values[22].units = k.bi(1365822443);
            values[22].currentValue = Convert.ToInt32(reply[27]).ToString(CultureInfo.InvariantCulture);
            values[23].descriptions = k.bi(1365822551);
            // (byte - 128) / 2 uses integer division, so 200 gives 36 and 127 gives 0.
            values[23].currentValue = ((Convert.ToInt32(reply[28]) - 128) / 2).ToString(CultureInfo.InvariantCulture);
            values[23].units = k.bi(1365822469);
            values[24].descriptions = k.bi(1365822477);
            values[24].currentValue = (Convert.ToInt32(reply[29]) - 40).ToString(CultureInfo.InvariantCulture);
            values[24].units = k.bi(1365822414);
            values[25].descriptions = k.bi(1365822696);
            values[25].currentValue = (Convert.ToInt32(reply[30]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[25].units = k.bi(1365822223);
            values[26].descriptions = k.bi(1365822667);
            // Byte 31 goes through ConvertByteToBCD rather than through arithmetic.
            values[26].currentValue = StringFunctions.ConvertByteToBCD(reply[31]);
            values[27].descriptions = k.bi(1365822638);
            values[27].currentValue = (Convert.ToInt32(reply[32]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[27].units = k.bi(1365822223);
            values[28].descriptions = k.bi(1365822608);
            values[28].currentValue = (Convert.ToInt32(reply[33]) * 10).ToString(CultureInfo.InvariantCulture);
            values[28].units = k.bi(1365822826);
            values[29].descriptions = k.bi(1365822836);
            values[29].currentValue = (Convert.ToInt32(reply[34]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[29].units = k.bi(1365822223);
            values[30].descriptions = k.bi(1365822807);
            values[30].currentValue = (Convert.ToInt32(reply[35]) - 40).ToString(CultureInfo.InvariantCulture);
            values[30].units = k.bi(1365822414);
            values[31].descriptions = k.bi(1365822773);
            values[31].currentValue = (Convert.ToInt32(reply[36]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[31].units = k.bi(1365822223);
            values[32].descriptions = k.bi(1365822742);
            values[32].currentValue = (Convert.ToInt32(reply[37]) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[32].units = k.bi(1365822223);
            values[33].descriptions = k.bi(1365822912);
            values[33].currentValue = (100 * (Convert.ToInt32(reply[38]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[33].units = k.bi(1365822223);
            values[34].descriptions = k.bi(1365822909);
            values[34].currentValue = (100 * (Convert.ToInt32(reply[39]) - 128) / 128).ToString(CultureInfo.InvariantCulture);
            values[34].units = k.bi(1365822223);
            values[35].descriptions = k.bi(1365824118);
            values[35].currentValue = StringFunctions.ConvertBytesToHexStringPart(reply, 37, 2);
            values[36].descriptions = k.bi(1365824083);
            // The words here are divided with integer arithmetic, so a word of 3201 / 4 gives 800.
            // The exception is slot 39, which divides by 10d and keeps one decimal: 1234 gives
            // 123.4.
            values[36].currentValue = (BitConverter.ToUInt16(reply, 41) / 4).ToString(CultureInfo.InvariantCulture);
            values[36].units = k.bi(1365822253);
            values[37].descriptions = k.bi(1365824034);
            // A word of 1234 / 100 gives 12; the remainder is dropped.
            values[37].currentValue = (BitConverter.ToUInt16(reply, 43) / 100).ToString(CultureInfo.InvariantCulture);
            values[37].units = k.bi(1365824016);
            values[38].descriptions = k.bi(1365824026);
            values[38].currentValue = (BitConverter.ToUInt16(reply, 45) * 100 / 255).ToString(CultureInfo.InvariantCulture);
            values[38].units = k.bi(1365822223);
            values[39].descriptions = k.bi(1365824244);
            values[39].currentValue = (BitConverter.ToUInt16(reply, 47) / 10d).ToString(CultureInfo.InvariantCulture);
            values[39].units = k.bi(1365824162);
            values[41].descriptions = k.bi(1365824170);
            // The word at byte 49 is multiplied by 6. Reading bytes 49 and 50 stays within the
            // 61-byte minimum.
            values[41].currentValue = (BitConverter.ToUInt16(reply, 49) * 6).ToString(CultureInfo.InvariantCulture);
            values[41].units = k.bi(1365822161);

            frame.freezeFrameValues = values;
            frames[0] = frame;
            return frames;
        }

        /// <summary>
        /// Accepts only replies whose first byte is 0xFC and whose second byte is non-zero. The
        /// 0xFC byte is then dropped and the rest is split into packets. The byte tested at index 1
        /// becomes data[0], so it is also read as the first id rather than used as a count. The
        /// last matching table entry supplies the fields, and a trailing partial packet throws and
        /// empties the whole result, as in SingleByteFaultRead.
        /// </summary>
        private FaultCode[] HeaderFCFaultRead(byte[] faultData)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            if (faultData[0] != 0xFC)
            {
                return noCodes;
            }
            if (faultData[1] == 0)
            {
                return noCodes;
            }
            var data = new byte[faultData.Length - 1];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = faultData[i + 1];
            }
            var fc = new FaultCode[data.Length / controlModule.FaultCodePacketLength];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 0; i < data.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id = Convert.ToUInt16(data[i]);
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return noCodes;
            }
            return fc;
        }

        /// <summary>
        /// Reads exactly as many packets as the count in faultData[start], from index 2 in steps of
        /// FaultCodePacketLength, so any bytes after the last counted packet are ignored. Example:
        /// count 3 and packet length 2 read ids at 2, 4 and 6. A reply too short for the count
        /// throws, and the whole result becomes empty. The last matching table entry supplies the
        /// fields.
        /// </summary>
        private FaultCode[] CountedFaultRead(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int position = 2;
            try
            {
                for (int i = 0; i < fc.Length; i++)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, position);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[position]);
                    }
                    position += controlModule.FaultCodePacketLength;
                    fc[i].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return noCodes;
            }
            return fc;
        }

        /// <summary>
        /// Needs more than three bytes; the count comes from faultData[start] and packets begin at
        /// index 4. Ids match the table directly or, with two-byte ids, in swapped form, and the
        /// last match in table order wins. The byte two past the id gets ProcessProtocolStatusByte
        /// text for one protocol key and ProcessFormatStatusByte text for one format key, appended
        /// in that order when both apply. More packets than the count, or a short tail, throw and
        /// return the array as filled.
        /// </summary>
        private FaultCode[] ISO9141_ReadStandard(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 3)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 4; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                        else if (controlModule.FaultCodeByteLength == 2)
                        {
                            if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                            {
                                fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                                fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                                fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            }
                        }
                    }
                    if (controlModule.ProtocolConfig.Protocol == k.bi(1365819964))
                    {
                        fc[counter].FaultDesc += ProcessProtocolStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.FaultCodeFormat == k.bi(1365821501))
                    {
                        fc[counter].FaultDesc += ProcessFormatStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Get K30Type B5254 Heading 48 Codes
        /// </summary>
        /// <param name="faultData"></param>
        /// <returns></returns>
        private FaultCode[] K30Heading48RHWB(byte[] faultData)
        {
            // Accepts only 22-byte replies and reads ten pairs, from bytes 1-2 through 19-20. The
            // first byte of a pair is the id, and the top bit of the second sets Subtract. Above
            // 127, Subtract is false and the number is y - 128; otherwise Subtract is true and the
            // number is y, so 0x85 gives false and 5 and 0x05 gives true and 5. The description is
            // the table text, two k.bi values and the number. If any id is non-zero, all ten slots
            // are returned, including those with id zero.
            var noCodes = new FaultCode[0];
            var faultCodeArray = new FaultCode[10];
            int countOfFaults = 0;
            if (faultData.Length == 22)
            {
                for (int q = 1; q < 20; q = q + 2)
                {
                    faultCodeArray[countOfFaults].FaultDesc = string.Empty;
                    string temp = string.Empty;
                    byte x = faultData[q];
                    byte y = faultData[q + 1];

                    faultCodeArray[countOfFaults].FaultId = x;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == x)
                        {
                            temp = controlModule.PossibleFaultCodes[j].FaultDesc;
                            faultCodeArray[countOfFaults].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            faultCodeArray[countOfFaults].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }

                    string temp2 = string.Empty;
                    if (y > 127)
                    {
                        faultCodeArray[countOfFaults].Subtract = false;
                        int v = y - 128;
                        temp2 += k.bi(1365824147);
                        temp2 = temp2 + k.bi(1365824373) + v.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        faultCodeArray[countOfFaults].Subtract = true;
                        temp2 += k.bi(1365824344);
                        temp2 = temp2 + k.bi(1365824373) + y.ToString(CultureInfo.InvariantCulture);
                    }
                    faultCodeArray[countOfFaults].FaultDesc = temp + temp2;
                    countOfFaults++;
                }
                int actualCount = 0;
                foreach (FaultCode faultCode in faultCodeArray)
                {
                    if (faultCode.FaultId != 0)
                    {
                        actualCount++;
                    }
                }
                if (actualCount == 0) return noCodes;
                return faultCodeArray;
            }
            return noCodes;

        }

        /// <summary>
        /// Each set bit maps to a fixed id. Example: bit 3 of byte 14 is id 5, and bit 0 of byte 15
        /// is id 10. Byte 4 bit 0 and byte 16 bit 0 both give 18. A reply that does not reach
        /// byte 21 gives no codes.
        /// </summary>
        private FaultCode[] BitmaskFaultRead(byte[] faultData)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 21)
            {
                return noCodes;
            }
            // Ids come out in this order, at most 54 of them, which fits the 55-slot buffer. Byte
            // 4 bit 0 gives 18. Byte 14 bits 0-7 give 2-9 and byte 15 bits 0-7 give 10-17. Byte 16
            // bits 2-7 give 20-25; its bits 0 and 1 are not read. Byte 17 gives 26-33, byte 18
            // bits 3-7 give 37-41, byte 19 bits 6-7 give 48-49, byte 20 gives 50-57 and byte 21
            // gives 58-65.
            int count = 0;
            var faults = new byte[55];
            if ((faultData[4] & 0x01) == 0x01)
            {
                faults[count] = 18;
                count++;
            }
            for (int bit = 0; bit < 8; bit++)
            {
                if ((faultData[14] & (1 << bit)) != 0) faults[count++] = (byte)(2 + bit);
            }
            for (int bit = 0; bit < 8; bit++)
            {
                if ((faultData[15] & (1 << bit)) != 0) faults[count++] = (byte)(10 + bit);
            }
            for (int bit = 2; bit < 8; bit++)
            {
                if ((faultData[16] & (1 << bit)) != 0) faults[count++] = (byte)(18 + bit);
            }
            for (int bit = 0; bit < 8; bit++)
            {
                if ((faultData[17] & (1 << bit)) != 0) faults[count++] = (byte)(26 + bit);
            }
            for (int bit = 3; bit < 8; bit++)
            {
                if ((faultData[18] & (1 << bit)) != 0) faults[count++] = (byte)(34 + bit);
            }
            for (int bit = 6; bit < 8; bit++)
            {
                if ((faultData[19] & (1 << bit)) != 0) faults[count++] = (byte)(42 + bit);
            }
            for (int bit = 0; bit < 8; bit++)
            {
                if ((faultData[20] & (1 << bit)) != 0) faults[count++] = (byte)(50 + bit);
            }
            for (int bit = 0; bit < 8; bit++)
            {
                if ((faultData[21] & (1 << bit)) != 0) faults[count++] = (byte)(58 + bit);
            }

            // Fields come from the last matching table entry; an id without an entry keeps only
            // FaultId.
            var returnFaults = new FaultCode[count];
            for (int i = 0; i < count; i++)
            {
                returnFaults[i].FaultId = faults[i];
                for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                {
                    if (controlModule.PossibleFaultCodes[j].FaultId == returnFaults[i].FaultId)
                    {
                        returnFaults[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                        returnFaults[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                        returnFaults[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                    }
                }
            }
            return returnFaults;
        }

        /// <summary>
        /// fiesta 8990 grabber
        /// </summary>
        /// <returns></returns>
        private FaultCode[] fordSingles(byte[] faultData)
        {
            // Sends a fixed two-byte request first, whatever faultData holds, and discards its
            // reply; only after that is a three-byte faultData decoded. Ids are collected in the
            // order 8 down to 1, then 9, so at most nine are collected, the size of the buffer.
            // Example: byte 1 of 0x81 and byte 2 of 0x05 give ids 3, 1 and 9.
            byte[] start1 =
                {
                    0x21, 0xA0
                };
            conn.SendRead(start1);

            var nocodes = new FaultCode[0];
            var fc = new FaultCode[0];
            if (faultData.Length != 3)
            {
                return nocodes;
            }
            int count = 0;
            var faults = new byte[9];
            // Nothing is decoded unless bit 0x80 of byte 1 is set. Bits 0x80 to 0x01 of byte 2
            // give ids 8 down to 1. Bit 0x01 of byte 1 adds 9.
            if ((faultData[1] & 0x80) == 0x80)
            {
                if ((faultData[2] & 0x80) == 0x80)
                {
                    faults[count] = 0x08;
                    count++;
                }
                if ((faultData[2] & 0x40) == 0x40)
                {
                    faults[count] = 0x07;
                    count++;
                }
                if ((faultData[2] & 0x20) == 0x20)
                {
                    faults[count] = 0x06;
                    count++;
                }
                if ((faultData[2] & 0x10) == 0x10)
                {
                    faults[count] = 0x05;
                    count++;
                }
                if ((faultData[2] & 0x08) == 0x08)
                {
                    faults[count] = 0x04;
                    count++;
                }
                if ((faultData[2] & 0x04) == 0x04)
                {
                    faults[count] = 0x03;
                    count++;
                }
                if ((faultData[2] & 0x02) == 0x02)
                {
                    faults[count] = 0x02;
                    count++;
                }
                if ((faultData[2] & 0x01) == 0x01)
                {
                    faults[count] = 0x01;
                    count++;
                }
                if ((faultData[1] & 0x01) == 0x01)
                {
                    faults[count] = 0x09;
                    count++;
                }

                var returnFaults = new FaultCode[count];
                for (int i = 0; i < count; i++)
                {


                    returnFaults[i].FaultId = faults[i];
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == returnFaults[i].FaultId)
                        {
                            returnFaults[i].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            returnFaults[i].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            returnFaults[i].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                    }
                }
                return returnFaults;
            }
            return fc;
        }

        /// <summary>
        /// Byte 1 is the count, and packets begin at index 4. A reply starting 0x57 0x00 gives no
        /// codes, as does any zero count. Table matching, status text and freeze frames work as in
        /// ISO9141_ReadStandard.
        /// </summary>
        private FaultCode[] standardFA1(byte[] faultData)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            if (faultData[0] == 0x57 & faultData[1] == 0x00)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[1]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 4; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                        else if (controlModule.FaultCodeByteLength == 2)
                        {
                            if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                            {
                                fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                                fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                                fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            }
                        }
                    }
                    if (controlModule.ProtocolConfig.Protocol == k.bi(1365819964))
                    {
                        fc[counter].FaultDesc += ProcessProtocolStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.FaultCodeFormat == k.bi(1365821501))
                    {
                        fc[counter].FaultDesc += ProcessFormatStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// The count is read at FaultCodeOffset, with 0 treated as 1, but packets always begin at
        /// index 2. Replies starting 0x57 0x00 or 0x58 0x00 give no codes. Matching, status text
        /// and freeze frames work as in ISO9141_ReadStandard.
        /// </summary>
        private FaultCode[] OffsetFaultRead(byte[] faultData)
        {
            int start = controlModule.FaultCodeOffset;
            if (start == 0)
            {
                start = 1;
            }
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 1)
            {
                return noCodes;
            }
            if (faultData[0] == 0x57 & faultData[1] == 0x00)
            {
                return noCodes;
            }
            if (faultData[0] == 0x58 & faultData[1] == 0x00)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                        else if (controlModule.FaultCodeByteLength == 2)
                        {
                            if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                            {
                                fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                                fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                                fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            }
                        }
                    }
                    if (controlModule.ProtocolConfig.Protocol == k.bi(1365819964))
                    {
                        fc[counter].FaultDesc += ProcessProtocolStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.FaultCodeFormat == k.bi(1365821501))
                    {
                        fc[counter].FaultDesc += ProcessFormatStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Needs more than three bytes; the count is faultData[start], and packets begin at index
        /// 2. Example: packet length 3 and two-byte ids read id bytes 2-3 with status byte 4, then
        /// id bytes 5-6 with status byte 7. Ids match directly or, for two-byte ids, in swapped
        /// form, and the last match wins. Status text and freeze frames follow
        /// ISO9141_ReadStandard. More packets than the count, or a short tail, throw and return the
        /// array as filled.
        /// </summary>
        private FaultCode[] K2000ReadStandard(byte[] faultData, int start)
        {
            var noCodes = new FaultCode[0];
            if (faultData.Length <= 3)
            {
                return noCodes;
            }
            var fc = new FaultCode[faultData[start]];
            if (fc.Length == 0)
            {
                return noCodes;
            }
            int counter = 0;
            try
            {
                for (int i = 2; i < faultData.Length; i += controlModule.FaultCodePacketLength)
                {
                    ushort id;
                    if (controlModule.FaultCodeByteLength == 2)
                    {
                        id = BitConverter.ToUInt16(faultData, i);
                        id = StringFunctions.SwitchEndianUInt16(id);
                    }
                    else
                    {
                        id = Convert.ToUInt16(faultData[i]);
                    }
                    fc[counter].FaultId = id;
                    for (int j = 0; j < controlModule.PossibleFaultCodes.Count; j++)
                    {
                        if (controlModule.PossibleFaultCodes[j].FaultId == id)
                        {
                            fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                            fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                            fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                        }
                        else if (controlModule.FaultCodeByteLength == 2)
                        {
                            if (controlModule.PossibleFaultCodes[j].FaultId == StringFunctions.SwitchEndianUInt16(id))
                            {
                                fc[counter].FaultDesc = controlModule.PossibleFaultCodes[j].FaultDesc;
                                fc[counter].InfoLink = controlModule.PossibleFaultCodes[j].InfoLink;
                                fc[counter].AltCode = controlModule.PossibleFaultCodes[j].AltCode;
                            }
                        }
                    }
                    if (controlModule.ProtocolConfig.Protocol == k.bi(1365819964))
                    {
                        fc[counter].FaultDesc += ProcessProtocolStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.FaultCodeFormat == k.bi(1365821501))
                    {
                        fc[counter].FaultDesc += ProcessFormatStatusByte(faultData[i + 2]);
                    }
                    if (controlModule.SupportsFreezeFrames)
                    {
                        fc[counter].FreezeFrames = ReadFreezeFrames(ref fc[counter]);
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                return fc;
            }
            return fc;
        }

        /// <summary>
        /// Finds the reference list for the code's FaultId and returns no frames when it has none.
        /// The id, cast to short and passed through SwitchEndianShort, is written into the module's
        /// own readCommand array at faultCodePostion, so that configured array keeps the last id
        /// after the call. Replies of 16 bytes or less give no frames. Longer replies set
        /// FrequencyCounter and AltCode on the caller's code and build up to three frames, each
        /// with one value per reference.
        /// </summary>
        private FreezeFrame[] ReadFreezeFrames(ref FaultCode faultCode)
        {
            var frames = new FreezeFrame[0];
            FreezeFrameReferance referance = FindFreezeFrameReferance(faultCode.FaultId);
            if (referance.referances == null)
            {
                return frames;
            }
            byte[] command = controlModule.FreezeFrameFormatting.readCommand;
            BitConverter.GetBytes(StringFunctions.SwitchEndianShort((short)faultCode.FaultId)).CopyTo(command, controlModule.FreezeFrameFormatting.faultCodePostion);
            byte[] reply = conn.SendRead(command);
            if (reply.Length < 4)
            {
                return frames;
            }
            if (reply.Length > 16)
            {
                // The counter and AltCode are set on the caller's code, which is passed by ref.
                faultCode.FrequencyCounter = reply[controlModule.FreezeFrameFormatting.countPosition];
                faultCode.AltCode = StringFunctions.ConvertBytesPCodeToString(reply, controlModule.FreezeFrameFormatting.pCodePosition, 2);
                int frameCount = faultCode.FrequencyCounter;
                // At most three frames are built, whatever the counter says: a counter of 5 gives
                // 3 frames, 2 gives 2, and 0 gives none.
                if (frameCount > 3)
                {
                    frameCount = 3;
                }
                frames = new FreezeFrame[frameCount];
                for (int i = 0; i < frames.Length; i++)
                {
                    frames[i].faultCode = faultCode.FaultId;
                    frames[i].milage = ReadMilage(i, reply);
                    frames[i].freezeFrameValues = new FreezeFrameValue[referance.referances.Length];
                    for (int j = 0; j < referance.referances.Length; j++)
                    {
                        var value = new FreezeFrameValue();
                        FreezeFrameFormula formula = FindFreezeFrameFormula(referance.referances[j]);
                        value.descriptions = formula.description;
                        value.units = formula.units;
                        // Each value is rounded by Calcs.RoundOffInt with 2. Description and units
                        // come from the formula found for the reference, or from an unconfigured
                        // formula when none matches.
                        value.currentValue = Calcs.RoundOffInt(CalculateFreezeFrameValue(formula, i, j, reply), 2);
                        frames[i].freezeFrameValues[j] = value;
                    }
                }
            }
            return frames;
        }

        /// <summary>
        /// Value indexes 0 to 3 select val1 to val4 of the frame's position entry. Any higher index
        /// leaves position at 0, so byte 0 of the reply is used. Only one dataType key computes a
        /// value, as (byte * muliplier + adder) / divisor, and other types give 0. Example: byte
        /// 100, multiplier 1, adder -40 and divisor 1 give 60.
        /// </summary>
        private double CalculateFreezeFrameValue(FreezeFrameFormula formula, int frameIndex, int valueIndex, byte[] reply)
        {
            int position = 0;
            if (valueIndex == 0)
            {
                position = controlModule.FreezeFrameFormatting.freezeFramePositions[frameIndex].val1;
            }
            if (valueIndex == 1)
            {
                position = controlModule.FreezeFrameFormatting.freezeFramePositions[frameIndex].val2;
            }
            if (valueIndex == 2)
            {
                position = controlModule.FreezeFrameFormatting.freezeFramePositions[frameIndex].val3;
            }
            if (valueIndex == 3)
            {
                position = controlModule.FreezeFrameFormatting.freezeFramePositions[frameIndex].val4;
            }
            double result = 0d;
            if (formula.dataType == k.bi(1365824318))
            {
                result = (reply[position] * formula.muliplier + formula.adder) / formula.divisor;
            }
            return result;
        }

        /// <summary>
        /// Reads the word at the frame's milage position with BitConverter, passes it through
        /// SwitchEndianUInt16, multiplies it by milageMultiplier and truncates to int. A word of
        /// 256 with multiplier 10 gives 2560.
        /// </summary>
        private int ReadMilage(int frameIndex, byte[] reply)
        {
            int position = controlModule.FreezeFrameFormatting.freezeFramePositions[frameIndex].milage;
            return (int)(StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(reply, position)) * controlModule.FreezeFrameFormatting.milageMultiplier);
        }

        /// <summary>
        /// Returns the first reference with the same fault code, or a new FreezeFrameReferance when
        /// none matches; ReadFreezeFrames then returns no frames if its referances is null.
        /// </summary>
        private FreezeFrameReferance FindFreezeFrameReferance(uint faultCode)
        {
            foreach (FreezeFrameReferance referance in controlModule.FreezeFrameReferances)
            {
                if (referance.faultCode == faultCode)
                {
                    return referance;
                }
            }
            return new FreezeFrameReferance();
        }

        /// <summary>
        /// The first formula with the same refID wins; otherwise a new, unconfigured
        /// FreezeFrameFormula is returned.
        /// </summary>
        private FreezeFrameFormula FindFreezeFrameFormula(uint refId)
        {
            foreach (FreezeFrameFormula formula in controlModule.FreezeFrameFormulas)
            {
                if (formula.refID == refId)
                {
                    return formula;
                }
            }
            return new FreezeFrameFormula();
        }

        /// <summary>
        /// Grab Status Descriptions 
        /// </summary>
        /// <param name="currentByte"></param>
        /// <returns></returns>
        private string ProcessStatusByte(byte currentByte)
        {
            // Decodes only the low nibble of the status byte and ignores the high nibble. Nibble 0
            // returns empty text with no prefix. Every other nibble returns a k.bi prefix followed
            // by one k.bi value for that nibble, so 0x35 and 0x05 both give the nibble 5 text.
            var tobeReturned = k.bi(1365820797);
            switch (currentByte & 0x0F)
            {
                case 0x00:
                    return string.Empty;
                case 0x01:
                    tobeReturned += k.bi(1365824491);
                    break;
                case 0x02:
                    tobeReturned += k.bi(1365824462);
                    break;
                case 0x03:
                    tobeReturned += k.bi(1365824438);
                    break;
                case 0x04:
                    tobeReturned += k.bi(1365824403);
                    break;
                case 0x05:
                    tobeReturned += k.bi(1365823605);
                    break;
                case 0x06:
                    tobeReturned += k.bi(1365823583);
                    break;
                case 0x07:
                    tobeReturned += k.bi(1365823549);
                    break;
                case 0x08:
                    tobeReturned += k.bi(1365823519);
                    break;
                case 0x09:
                    tobeReturned += k.bi(1365823738);
                    break;
                case 0x0A:
                    tobeReturned += k.bi(1365823659);
                    break;
                case 0x0B:
                    tobeReturned += k.bi(1365823636);
                    break;
                case 0x0C:
                    tobeReturned += k.bi(1365823853);
                    break;
                case 0x0D:
                    tobeReturned += k.bi(1365823814);
                    break;
                case 0x0E:
                    tobeReturned += k.bi(1365823791);
                    break;
                case 0x0F:
                    tobeReturned += k.bi(1365823806);
                    break;
            }
            return tobeReturned;
        }

        /// <summary>
        /// Process TYPE3 Detail
        /// </summary>
        /// <param name="faultByte"></param>
        /// <returns></returns>
        private string ProccessType3(byte faultByte)
        {
            // Always returns the prefix plus seven pieces: one of two k.bi values for each of bits
            // 0x80, 0x40, 0x20, 0x10, 0x04, 0x02 and 0x01. Bit 0x08 is not read. A byte of 0x00
            // selects the second value of every pair.
            string tobeReturned = k.bi(1365820797);
            tobeReturned += (faultByte & 0x80) == 0x80 ? k.bi(1365823972) : k.bi(1365823941);
            tobeReturned += (faultByte & 0x40) == 0x40 ? k.bi(1365823909) : k.bi(1365823894);
            tobeReturned += (faultByte & 0x20) == 0x20 ? k.bi(1365825095) : k.bi(1365825068);
            tobeReturned += (faultByte & 0x10) == 0x10 ? k.bi(1365825049) : k.bi(1365825223);
            tobeReturned += (faultByte & 0x04) == 0x04 ? k.bi(1365825201) : k.bi(1365825159);
            tobeReturned += (faultByte & 0x02) == 0x02 ? k.bi(1365825377) : k.bi(1365825354);
            tobeReturned += (faultByte & 0x01) == 0x01 ? k.bi(1365825339) : k.bi(1365825296);
            return tobeReturned;
        }

        /// <summary>
        /// Bits 0x80, 0x40 and 0x10 always add one of two k.bi values. Bits 0x04, 0x02 and 0x01 add
        /// a value only when set, and bits 0x20 and 0x08 are ignored. A status byte of 0x00
        /// therefore still yields the prefix and three pieces.
        /// </summary>
        private string ProcessProtocolStatusByte(byte statusByte)
        {
            string tobeReturned = k.bi(1365820797);
            tobeReturned += (statusByte & 0x80) == 0x80 ? k.bi(1365825512) : k.bi(1365825493);
            tobeReturned += (statusByte & 0x40) == 0x40 ? k.bi(1365825410) : k.bi(1365824617);
            tobeReturned += (statusByte & 0x10) == 0x10 ? k.bi(1365824592) : k.bi(1365824514);
            if ((statusByte & 0x04) == 0x04)
            {
                tobeReturned += k.bi(1365824752);
            }
            if ((statusByte & 0x02) == 0x02)
            {
                tobeReturned += k.bi(1365824706);
            }
            if ((statusByte & 0x01) == 0x01)
            {
                tobeReturned += k.bi(1365824684);
            }
            return tobeReturned;
        }

        /// <summary>
        /// Adds a k.bi value only for each set bit among 0x40, 0x04, 0x02 and 0x01, so 0x00 yields
        /// just the prefix. Bit 0x02 here appends the same value that bit 0x01 appends in
        /// ProcessProtocolStatusByte.
        /// </summary>
        private string ProcessFormatStatusByte(byte statusByte)
        {
            string tobeReturned = k.bi(1365820797);
            if ((statusByte & 0x40) == 0x40)
            {
                tobeReturned += k.bi(1365824669);
            }
            if ((statusByte & 0x04) == 0x04)
            {
                tobeReturned += k.bi(1365824889);
            }
            if ((statusByte & 0x02) == 0x02)
            {
                tobeReturned += k.bi(1365824684);
            }
            if ((statusByte & 0x01) == 0x01)
            {
                tobeReturned += k.bi(1365824842);
            }
            return tobeReturned;
        }

        /// <summary>
        /// Sends the first read command, strips the header and takes byte 1 as the count. The first
        /// code comes from bytes 2 to 4 of that reply. The rest come from further replies gathered
        /// with Read, each stripped and read from bytes 1 to 3, and all are decoded by
        /// ProcessTypePcode. An empty first reply, or any later reply of three bytes or less,
        /// returns a one-element array holding a default code, which differs from the zero-length
        /// result for a count of 0.
        /// </summary>
        private FaultCode[] ReadTypePcodeFaults()
        {
            var noCodes = new FaultCode[0];
            var failedCodes = new FaultCode[1];
            byte[] reccvdata = StringFunctions.RemoveResponseHeaderKwp2000(conn.SendRead(controlModule.CommandReadFaults[0].command));
            if (reccvdata.Length == 0)
            {
                return failedCodes;
            }
            int count = 0;
            if (reccvdata.Length > 1)
            {
                count = reccvdata[1];
            }
            if (count == 0)
            {
                return noCodes;
            }
            var fc = new FaultCode[count];
            // With a count but a reply of four bytes or less, slot 0 stays at its default and
            // decoding continues with the following replies.
            if (reccvdata.Length > 4)
            {
                var codeBytes = new byte[3];
                for (int j = 0; j < codeBytes.Length; j++)
                {
                    codeBytes[j] = reccvdata[j + 2];
                }
                fc[0] = ProcessTypePcode(codeBytes);
            }
            logger.Info(k.bi(1365824862) + Convert.ToString(count));
            if (count == 1)
            {
                return fc;
            }
            for (int i = 1; i < count; i++)
            {
                byte[] reccvdata2 = StringFunctions.RemoveResponseHeaderKwp2000(conn.Read());
                if (reccvdata2.Length > 3)
                {
                    var codeBytes = new byte[3];
                    for (int j = 0; j < 3; j++)
                    {
                        codeBytes[j] = reccvdata2[j + 1];
                    }
                    fc[i] = ProcessTypePcode(codeBytes);
                }
                else
                {
                    return failedCodes;
                }
            }
            return fc;
        }

        /// <summary>
        /// Process temporary Password Entry
        /// </summary>
        /// <param name="seedkey">Seedkey Code</param>
        void enterSeedKey(string seedkey)
        {
            // Creates a ProcessSecureAccess on this instance's module and connector and runs
            // SecureAccess once per call.
            new ProcessSecureAccess(this.controlModule, this.conn).SecureAccess();
        }

        /// <summary>
        /// Sends one six-byte request per code in CurrentFaultCodes, the array
        /// RequestFaultCodesWithStatus fills. Bytes 3 and 4 carry the low two bytes of FaultId,
        /// higher byte first on a little-endian host: FaultId 0x1234 gives 0x12 then 0x34. Replies
        /// are ignored, and the result is true whatever comes back.
        /// </summary>
        private bool KWP2000_ClearFaults()
        {
            foreach (FaultCode faultCode in controlModule.CurrentFaultCodes)
            {

                byte[] command =
                    {
                        0x19,
                        0x06,
                        0x00,
                        0x00,
                        0x00,
                        0xFF
                    };
                byte[] sw = BitConverter.GetBytes(faultCode.FaultId);
                command[3] = sw[1];
                command[4] = sw[0];
                conn.SendRead(command);
            }
            return true;
        }

        /// <summary>
        /// Logs the event, enters the seed-key sequence when the module requires it, then sends the
        /// clear command chosen by protocol. A true result means only that a reply longer than one
        /// byte came back, or that the send for one format was made without waiting. The per-code
        /// clear and the generic send both return false, even when replies arrive.
        /// </summary>
        public bool EraseFaultCodes(bool shadow)
        {
            workLog.WorkLogEvent(k.bi(1365824825));
            if (controlModule.ClearFaultsSeedKeyRequired)
            {
                enterSeedKey(controlModule.ProtocolConfig.SeedKey);
            }
            string protocol = controlModule.ProtocolConfig.Protocol;
            if (protocol == k.bi(1365820023))
            {
                if (controlModule.FaultCodeFormat == k.bi(1365821618))
                {
                    // Sends without waiting for a reply and then purges the receive buffer, so any
                    // answer to this command is discarded rather than read by the next exchange.
                    conn.Send(controlModule.CommandClearFaults[0].command);
                    conn.PurgeRX();
                    return true;
                }
                if (conn.SendRead(controlModule.CommandClearFaults[0].command).Length > 1)
                {
                    return true;
                }
            }
            else if (protocol == k.bi(1365819964))
            {
                // shadow selects the clear-shadow command for this protocol only; on the other
                // paths it has no effect.
                if (conn.SendRead(!shadow ? controlModule.CommandClearFaults[0].command : controlModule.CommmandClearShadowFaults[0].command).Length > 1)
                {
                    return true;
                }
            }
            else if (protocol == k.bi(1365820132))
            {
                if (controlModule.ModuleID == k.bi(1365824996))
                {
                    // For this module, codes are cleared one by one from CurrentFaultCodes, so the
                    // list from the last RequestFaultCodesWithStatus call decides what is sent.
                    KWP2000_ClearFaults();
                }
                else
                {
                    conn.SendRead(controlModule.CommandClearFaults[0].command);
                }
            }
            else
            {
                conn.SendRead(controlModule.CommandClearFaults[0].command);
            }
            return false;
        }
    }
}
