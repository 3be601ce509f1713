/*
 * Reads live measurements, readiness bits and input-signal states from a control module. It picks
 * both the request layout and the way it parses replies from
 * controlModule.ProtocolConfig.Protocol, and sometimes also from FaultCodeFormat, ModuleID or the
 * first selected value's BlockId. CreateActualValueView is the setup step: for some protocol and
 * format pairs it sends a 0x2C 0xF0 request listing every selected value, and the matching refresh
 * path then reads them all back with the single request 0x21 0xF0. Every refresh writes the
 * received bytes into RawValue of the ActualValue objects held by controlModule and passes those
 * objects to Calcs to get display text. An unrecognised protocol string is recorded in
 * controlModule.CommErrors rather than thrown, and the call returns an empty array or true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DiagnoseFramework;
using NLog;

namespace DiagModel.Protocol
{
    /// <summary>
    /// Keeps no response data between calls except the actValArray field; the values it reads live
    /// in the objects owned by controlModule, and every refresh overwrites them in place.
    /// </summary>
    public class ProcessActualValues : IActualValues
    {
        #region Logger

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        /// <summary>
        /// Supplies the protocol configuration, fault-code format, module id, the selected actual
        /// values, and the ready-status and input-signal definitions. It also receives CommErrors
        /// when a protocol string is not recognised.
        /// </summary>
        private readonly IControlModule controlModule;
        /// <summary>
        /// Every request goes through SendRead, which returns the reply bytes. All parsers here
        /// treat a zero-length reply as no answer.
        /// </summary>
        private readonly IVehicleConnector vehicleConnector;
        private readonly List<byte[]> readiness = new List<byte[]>();
        /// <summary>
        /// Set only when the two-byte block read that walks the reply with a running index
        /// completes its loop. Several methods declare a local with the same name, which hides this
        /// field inside them.
        /// </summary>
        private string[] actValArray;

        #endregion

        #region Cunstructors

        /// <summary>
        /// Only stores the two collaborators; nothing is sent to the vehicle until one of the
        /// interface methods is called.
        /// </summary>
        public ProcessActualValues(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            this.controlModule = controlModule;
            this.vehicleConnector = vehicleConnector;
        }

        #endregion

        #region Interface implementation

        /// <summary>
        /// Returns false only when one of the three define helpers reports a rejected reply; every
        /// other path returns true, including paths that send nothing and the unknown-protocol
        /// case. For example, "Kwp2000" with format "None" sends the clear and redefine requests
        /// and returns true whatever the module answers.
        /// </summary>
        public bool CreateActualValueView()
        {
            switch (controlModule.ProtocolConfig.Protocol)
            {
                case "Kwp2000Bmw":
                case "Kwp2000":
                    // The order of these checks decides the outcome: "None" is tested first, so it
                    // always redefines. After that, an "Ews" module gets the by-address definition
                    // only when its format is not "Vag", because that earlier check returns first.
                    if (controlModule.FaultCodeFormat == "None")
                    {
                        RedefineDataIdentifier();
                        break;
                    }

                    if (controlModule.FaultCodeFormat == "Vag") return true;
                    if (controlModule.ModuleID == "Ews") return DefineDataIdentifierByAddress();
                    if (controlModule.FaultCodeFormat == "Bmw") return true;
                    if (controlModule.FaultCodeFormat == "Me73") return true;
                    // Indexes the first selected value directly, so at least one value must be
                    // selected or this throws. A positive BlockId means the values are read one
                    // block at a time, so no definition request is sent.
                    if (controlModule.SelectedActualValues[0].BlockId > 0) return true;
                    return DefineDataIdentifier();
                case "BmwDs2":
                    return true;
                case "BmwKwp2000":
                    StopKWP2000LiveData();
                    break;
                case "Iso9141":
                    break;
                case "Can11Bit500K":
                    return true;
                case "Can11Bit250K":
                case "Can29Bit500K":
                    // Any nonzero BlockId, including a negative one, skips the definition here,
                    // whereas the Kwp2000 branch skips only on a positive one.
                    if (controlModule.SelectedActualValues[0].BlockId != 0) break;
                    RedefineDataIdentifier();
                    break;
                case "Can29Bit250K":
                    RedefineDataIdentifier();
                    break;
                case "VagKwp1281":
                case "Iso14230":
                case "Kwp1281":
                    // These three protocol strings send a definition only when the fault-code
                    // format is "Mfk2"; otherwise nothing goes out and the result is true.
                    if (controlModule.FaultCodeFormat != "Mfk2") break;
                    return DefineDataIdentifierIso();
                case "Kwp2000Fast":
                case "Kwp2000Slow":
                    return true;
                default:
                    // Reported through the module rather than by an exception, so a caller has to
                    // inspect CommErrors to tell this case apart from success.
                    controlModule.CommErrors = new ComError {desc = "Unknown protocol: " + controlModule.ProtocolConfig.Protocol};
                    break;
            }

            return true;
        }

        private void StopKWP2000LiveData()
        {
        }

        /// <summary>
        /// Builds one request that defines every selected value in order: two header bytes, then
        /// five bytes per value (0x01, a 1-based position, the value length, and the first two
        /// RequestBlock bytes). For two values the request is 12 bytes: 2C F0 01 01 L1 a b 01 02 L2
        /// c d.
        /// </summary>
        private bool DefineDataIdentifierIso()
        {
            byte position = 0;
            var length = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                length += actVal.RequestBlock.Length;
                length += 3;
            }

            // The size is 2 plus RequestBlock.Length + 3 per value. This equals the five bytes
            // written per value only when each RequestBlock is exactly two bytes long; longer
            // blocks leave zero bytes at the end.
            var request = new byte[length];
            request[0] = 0x2C;
            request[1] = 0xF0;
            byte index = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                position++;
                request[index++] = 0x01;
                request[index++] = position;
                request[index++] = (byte) actVal.Length;
                request[index++] = actVal.RequestBlock[0];
                request[index++] = actVal.RequestBlock[1];
            }

            // The reply is checked after its header is stripped. A single remaining byte, or a
            // first byte of 0x7F, means rejection; an empty reply counts as success.
            var response = StringFunctions.RemoveResponseHeader(vehicleConnector.SendRead(request),
                controlModule.ProtocolConfig.Protocol);
            if (response.Length == 1) return false;
            if (response.Length > 1 && response[0] == 0x7F) return false;
            return true;
        }

        /// <summary>
        /// Sends the same request layout as the preceding helper, but checks the unstripped reply
        /// instead. The reply counts as rejected only when it is longer than five bytes and byte 4
        /// is 0x7F, so an empty or short reply returns true.
        /// </summary>
        private bool DefineDataIdentifier()
        {
            byte position = 0;
            var length = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                length += actVal.RequestBlock.Length;
                length += 3;
            }

            var request = new byte[length];
            request[0] = 0x2C;
            request[1] = 0xF0;
            byte index = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                position++;
                request[index++] = 0x01;
                request[index++] = position;
                request[index++] = (byte) actVal.Length;
                request[index++] = actVal.RequestBlock[0];
                request[index++] = actVal.RequestBlock[1];
            }

            // Byte 4 is checked in the raw reply, so this helper relies on a reply frame in which
            // the service byte sits at offset 4.
            var response = vehicleConnector.SendRead(request);
            if (response.Length > 5 && response[4] == 0x7F) return false;
            return true;
        }

        /// <summary>
        /// Variant for modules addressed by three-byte request blocks. Each entry is tagged 0x03
        /// and carries three RequestBlock bytes, six bytes in all. That matches the size formula (2
        /// + len + 3 per value) when each block is three bytes: one value gives an 8-byte request.
        /// </summary>
        private bool DefineDataIdentifierByAddress()
        {
            byte position = 0;
            var length = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                length += actVal.RequestBlock.Length;
                length += 3;
            }

            var request = new byte[length];
            request[0] = 0x2C;
            request[1] = 0xF0;
            byte index = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                position++;
                // The tag byte is the only field besides the extra address byte that differs from
                // the two-byte definition layout above.
                request[index++] = 0x03;
                request[index++] = position;
                request[index++] = (byte) actVal.Length;
                request[index++] = actVal.RequestBlock[0];
                request[index++] = actVal.RequestBlock[1];
                request[index++] = actVal.RequestBlock[2];
            }

            var response = vehicleConnector.SendRead(request);
            if (response.Length > 5 && response[4] == 0x7F) return false;
            return true;
        }

        /// <summary>
        /// First sends 2C F0 04 and discards its reply, then sends a fresh definition. Each entry
        /// is six bytes: the value's Mode, a start position, its length, two RequestBlock bytes and
        /// a trailing 0x01. No reply is checked, so this can never make the setup return false.
        /// </summary>
        private void RedefineDataIdentifier()
        {
            // Sent before the new definition, so the module always gets the clear step first on
            // this path.
            var clearRequest = new byte[] {0x2C, 0xF0, 0x04};
            vehicleConnector.SendRead(clearRequest);

            var length = 2;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                length += actVal.RequestBlock.Length;
                length += 4;
            }

            var request = new byte[length];
            request[0] = 0x2C;
            request[1] = 0xF0;
            byte index = 2;
            // Unlike the other define helpers, this position is a running byte offset that starts
            // at 1 and grows by each value's Length, not an entry counter. For lengths 2, 1 and 4
            // the positions are 1, 3 and 4.
            var position = 1;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                request[index++] = actVal.Mode;
                request[index++] = (byte) position;
                request[index++] = (byte) actVal.Length;
                request[index++] = actVal.RequestBlock[0];
                request[index++] = actVal.RequestBlock[1];
                request[index++] = 0x01;
                position += actVal.Length;
            }

            // The layout assumes two-byte RequestBlocks: the size is 2 + len + 4 per value, which
            // gives the six bytes written per entry only when len is 2.
            vehicleConnector.SendRead(request);
        }

        /// <summary>
        /// Returns one bool per ReadyStatus entry for three groups of protocol strings. The others
        /// listed here get an empty array, and unknown strings do too, after setting CommErrors.
        /// "Kwp2000Fast" and "Kwp2000Slow" are not listed, so for them this method records an
        /// unknown-protocol error.
        /// </summary>
        public bool[] RefreshReadyStatus()
        {
            var readyStatusData = new bool[0];
            switch (controlModule.ProtocolConfig.Protocol)
            {
                case "Kwp2000":
                    return CalculateReadyStatus2K();
                case "BmwDs2":
                    return CalculateReadyStatusBMW();
                case "BmwKwp2000":
                case "Iso9141":
                case "Can11Bit250K":
                case "Can29Bit500K":
                case "Can29Bit250K":
                    break;
                case "Iso14230":
                case "Kwp1281":
                    return CalculateReadyStatusISO();
                default:
                    controlModule.CommErrors = new ComError {desc = "Unknown protocol: " + controlModule.ProtocolConfig.Protocol};
                    break;
            }

            return readyStatusData;
        }

        /// <summary>
        /// Walks ReadyStatus in order. Until the first non-empty reply arrives, every entry sends
        /// its own request; after that, a request goes out only when BlockId differs from the
        /// previous one sent, so neighbouring entries with the same BlockId share one reply.
        /// Entries whose data is empty are skipped without moving counter, so later results move
        /// into earlier slots and the trailing slots stay false.
        /// </summary>
        private bool[] CalculateReadyStatus2K()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var readyStatusData = new bool[controlModule.ReadyStatus.Length];

            foreach (var rs in controlModule.ReadyStatus)
            {
                if (!success)
                {
                    // BytePos indexes the array returned by this helper, not the raw reply.
                    crData = StringFunctions.RemoveResponseHeaderAndAckKwp2000(
                        vehicleConnector.SendRead(rs.RequestBlock));
                    lastBlockId = rs.BlockId;
                }
                else
                {
                    if (lastBlockId != rs.BlockId)
                    {
                        crData = StringFunctions.RemoveResponseHeaderAndAckKwp2000(
                            vehicleConnector.SendRead(rs.RequestBlock));
                        lastBlockId = rs.BlockId;
                    }
                }

                // Example: with entries A and B on block 1 and A's reply empty, B sends again
                // because success is still false, and if B answers, its bit lands in slot 0.
                if (crData.Length == 0) continue;

                success = true;
                // Only the eight single-bit values 1 to 128 are tested, each equivalent to (byte &
                // BitPos) == BitPos. Any other BitPos leaves the slot false but still advances
                // counter. A BytePos past the end of the data throws.
                switch (rs.BitPos)
                {
                    case 1:
                        if ((crData[rs.BytePos] & 0x01) == 0x01) readyStatusData[counter] = true;
                        break;
                    case 2:
                        if ((crData[rs.BytePos] & 0x02) == 0x02) readyStatusData[counter] = true;
                        break;
                    case 4:
                        if ((crData[rs.BytePos] & 0x04) == 0x04) readyStatusData[counter] = true;
                        break;
                    case 8:
                        if ((crData[rs.BytePos] & 0x08) == 0x08) readyStatusData[counter] = true;
                        break;
                    case 16:
                        if ((crData[rs.BytePos] & 0x10) == 0x10) readyStatusData[counter] = true;
                        break;
                    case 32:
                        if ((crData[rs.BytePos] & 0x20) == 0x20) readyStatusData[counter] = true;
                        break;
                    case 64:
                        if ((crData[rs.BytePos] & 0x40) == 0x40) readyStatusData[counter] = true;
                        break;
                    case 128:
                        if ((crData[rs.BytePos] & 0x80) == 0x80) readyStatusData[counter] = true;
                        break;
                }

                counter++;
            }

            return readyStatusData;
        }

        /// <summary>
        /// Follows the same walk and slot rules as the ready-status reader above, but uses the
        /// reply exactly as received, so BytePos counts from the reply's first byte.
        /// </summary>
        private bool[] CalculateReadyStatusBMW()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var readyStatusData = new bool[controlModule.ReadyStatus.Length];

            foreach (var rs in controlModule.ReadyStatus)
            {
                if (!success)
                {
                    // No header is stripped here, so a definition written for the stripped form
                    // would read a different byte.
                    crData = vehicleConnector.SendRead(rs.RequestBlock);
                    lastBlockId = rs.BlockId;
                }
                else
                {
                    if (lastBlockId != rs.BlockId)
                    {
                        crData = vehicleConnector.SendRead(rs.RequestBlock);
                        lastBlockId = rs.BlockId;
                    }
                }

                if (crData.Length == 0) continue;

                success = true;
                switch (rs.BitPos)
                {
                    case 1:
                        if ((crData[rs.BytePos] & 0x01) == 0x01) readyStatusData[counter] = true;
                        break;
                    case 2:
                        if ((crData[rs.BytePos] & 0x02) == 0x02) readyStatusData[counter] = true;
                        break;
                    case 4:
                        if ((crData[rs.BytePos] & 0x04) == 0x04) readyStatusData[counter] = true;
                        break;
                    case 8:
                        if ((crData[rs.BytePos] & 0x08) == 0x08) readyStatusData[counter] = true;
                        break;
                    case 16:
                        if ((crData[rs.BytePos] & 0x10) == 0x10) readyStatusData[counter] = true;
                        break;
                    case 32:
                        if ((crData[rs.BytePos] & 0x20) == 0x20) readyStatusData[counter] = true;
                        break;
                    case 64:
                        if ((crData[rs.BytePos] & 0x40) == 0x40) readyStatusData[counter] = true;
                        break;
                    case 128:
                        if ((crData[rs.BytePos] & 0x80) == 0x80) readyStatusData[counter] = true;
                        break;
                }

                counter++;
            }

            return readyStatusData;
        }

        /// <summary>
        /// Follows the same walk and slot rules as the other ready-status readers, but strips the
        /// reply with the two-byte header helper before BytePos is applied.
        /// </summary>
        private bool[] CalculateReadyStatusISO()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var readyStatusData = new bool[controlModule.ReadyStatus.Length];

            foreach (var rs in controlModule.ReadyStatus)
            {
                if (!success)
                {
                    // Stripping is applied on every fresh request, so all entries that share a
                    // block index into the same stripped array.
                    crData = StringFunctions.RemoveResponseHeader2Byte(vehicleConnector.SendRead(rs.RequestBlock));
                    lastBlockId = rs.BlockId;
                }
                else
                {
                    if (lastBlockId != rs.BlockId)
                    {
                        crData = StringFunctions.RemoveResponseHeader2Byte(vehicleConnector.SendRead(rs.RequestBlock));
                        lastBlockId = rs.BlockId;
                    }
                }

                if (crData.Length == 0) continue;

                success = true;
                switch (rs.BitPos)
                {
                    case 1:
                        if ((crData[rs.BytePos] & 0x01) == 0x01) readyStatusData[counter] = true;
                        break;
                    case 2:
                        if ((crData[rs.BytePos] & 0x02) == 0x02) readyStatusData[counter] = true;
                        break;
                    case 4:
                        if ((crData[rs.BytePos] & 0x04) == 0x04) readyStatusData[counter] = true;
                        break;
                    case 8:
                        if ((crData[rs.BytePos] & 0x08) == 0x08) readyStatusData[counter] = true;
                        break;
                    case 16:
                        if ((crData[rs.BytePos] & 0x10) == 0x10) readyStatusData[counter] = true;
                        break;
                    case 32:
                        if ((crData[rs.BytePos] & 0x20) == 0x20) readyStatusData[counter] = true;
                        break;
                    case 64:
                        if ((crData[rs.BytePos] & 0x40) == 0x40) readyStatusData[counter] = true;
                        break;
                    case 128:
                        if ((crData[rs.BytePos] & 0x80) == 0x80) readyStatusData[counter] = true;
                        break;
                }

                counter++;
            }

            return readyStatusData;
        }

        /// <summary>
        /// Returns one string per InputSignals entry. Unlike the ready-status method, it also
        /// accepts "Kwp2000Fast" and "Kwp2000Slow". The protocols listed without a reader get an
        /// empty array, and unknown ones also set CommErrors.
        /// </summary>
        public string[] RefreshInputSignals()
        {
            var isData = new string[0];

            switch (controlModule.ProtocolConfig.Protocol)
            {
                case "Kwp2000Fast":
                case "Kwp2000Slow":
                case "Kwp2000":
                    return RefreshInputSignalsSZ();
                case "BmwDs2":
                    return RefreshInputSignalsLand();
                case "BmwKwp2000":
                    return RefreshInputSignalsAudi();
                case "Iso9141":
                case "Can11Bit250K":
                case "Can29Bit500K":
                case "Can29Bit250K":
                    break;
                case "Iso14230":
                case "Kwp1281":
                    return RefreshInputSignalsAlfaRomeo();
                default:
                    controlModule.CommErrors = new ComError {desc = "Unknown protocol: " + controlModule.ProtocolConfig.Protocol};
                    break;
            }

            return isData;
        }

        /// <summary>
        /// Reads the input states from replies stripped by the two-byte header helper, reusing a
        /// reply across neighbouring entries with the same BlockId just as the ready-status readers
        /// do. An entry gets either a bit test or a lookup in its values table, depending on
        /// whether that table exists.
        /// </summary>
        private string[] RefreshInputSignalsAlfaRomeo()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var isData = new string[controlModule.InputSignals.Length];
            foreach (var input in controlModule.InputSignals)
            {
                if (!success)
                {
                    crData = StringFunctions.RemoveResponseHeader2Byte(vehicleConnector.SendRead(input.requestBlock));
                    lastBlockId = input.BlockId;
                }
                else
                {
                    if (lastBlockId != input.BlockId)
                    {
                        crData = StringFunctions.RemoveResponseHeader2Byte(
                            vehicleConnector.SendRead(input.requestBlock));
                        lastBlockId = input.BlockId;
                    }
                }

                // Responses that do not reach bytePos are skipped. A skipped entry does not move
                // counter.
                if (crData.Length <= input.bytePos) continue;

                success = true;
                if (input.values == null)
                {
                    // With no table, BitPos is used as the mask itself, so a multi-bit BitPos
                    // reads "Active" only when all of its bits are set. Example: BitPos 0x06 with
                    // byte 0x04 stays "BaseException".
                    isData[counter] = @"BaseException";
                    if ((crData[input.bytePos] & input.BitPos) == input.BitPos) isData[counter] = @"Active";
                }
                else
                {
                    isData[counter] = @"Unknown";
                    try
                    {
                        // The key is the masked byte as an int. Example: byte 0x36 with mask 0x0F
                        // looks up key 6, and a missing key leaves "Unknown". Any exception from
                        // the table is swallowed, which also leaves "Unknown".
                        if (input.values.ContainsKey(crData[input.bytePos] & input.mask))
                            isData[counter] = input.values[crData[input.bytePos] & input.mask];
                    }
                    catch
                    {
                        // ignored
                    }
                }

                counter++;
            }

            return isData;
        }

        /// <summary>
        /// Uses the raw reply. A slot becomes "Active" when its bit is set and stays null when the
        /// bit is clear. Skipped entries leave null slots at the end of the array.
        /// </summary>
        private string[] RefreshInputSignalsLand()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var isData = new string[controlModule.InputSignals.Length];
            foreach (var input in controlModule.InputSignals)
            {
                if (!success)
                {
                    crData = vehicleConnector.SendRead(input.requestBlock);
                    lastBlockId = input.BlockId;
                }
                else
                {
                    if (lastBlockId != input.BlockId)
                    {
                        crData = vehicleConnector.SendRead(input.requestBlock);
                        lastBlockId = input.BlockId;
                    }
                }

                if (crData.Length == 0) continue;

                success = true;
                switch (input.BitPos)
                {
                    case 1:
                        if ((crData[input.bytePos] & 0x01) == 0x01) isData[counter] = @"Active";
                        break;
                    case 2:
                        if ((crData[input.bytePos] & 0x02) == 0x02) isData[counter] = @"Active";
                        break;
                    case 4:
                        if ((crData[input.bytePos] & 0x04) == 0x04) isData[counter] = @"Active";
                        break;
                    case 8:
                        if ((crData[input.bytePos] & 0x08) == 0x08) isData[counter] = @"Active";
                        break;
                    case 16:
                        if ((crData[input.bytePos] & 0x10) == 0x10) isData[counter] = @"Active";
                        break;
                    case 32:
                        if ((crData[input.bytePos] & 0x20) == 0x20) isData[counter] = @"Active";
                        break;
                    case 64:
                        if ((crData[input.bytePos] & 0x40) == 0x40) isData[counter] = @"Active";
                        break;
                    case 128:
                        if ((crData[input.bytePos] & 0x80) == 0x80) isData[counter] = @"Active";
                        break;
                    // A BitPos other than the eight single-bit values marks the slot
                    // "BaseException" instead of testing any bit.
                    default:
                        isData[counter] = @"BaseException";
                        break;
                }

                counter++;
            }

            return isData;
        }

        /// <summary>
        /// Prefills every slot with "BaseException", so a clear bit, or a slot left unfilled
        /// because entries were skipped, reads "BaseException" instead of null. Each reply is
        /// passed through Calcs.RemoveResponseByLength with 1 before BytePos is applied.
        /// </summary>
        private string[] RefreshInputSignalsSZ()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var isData = new string[controlModule.InputSignals.Length];
            var i = 0;
            // The prefill has to run before the loop, because the loop only ever overwrites a slot
            // with "Active" or "BaseException".
            while (i < isData.Length)
            {
                isData[i] = @"BaseException";
                i++;
            }

            foreach (var input in controlModule.InputSignals)
            {
                if (!success)
                {
                    crData = Calcs.RemoveResponseByLength(vehicleConnector.SendRead(input.requestBlock), 1);
                    lastBlockId = input.BlockId;
                }
                else
                {
                    if (lastBlockId != input.BlockId)
                    {
                        crData = Calcs.RemoveResponseByLength(vehicleConnector.SendRead(input.requestBlock), 1);
                        lastBlockId = input.BlockId;
                    }
                }

                // An empty reply skips the entry without moving counter, so later results shift
                // forward over the prefilled slots.
                if (crData.Length == 0) continue;

                success = true;
                switch (input.BitPos)
                {
                    case 1:
                        if ((crData[input.bytePos] & 0x01) == 0x01) isData[counter] = @"Active";
                        break;
                    case 2:
                        if ((crData[input.bytePos] & 0x02) == 0x02) isData[counter] = @"Active";
                        break;
                    case 4:
                        if ((crData[input.bytePos] & 0x04) == 0x04) isData[counter] = @"Active";
                        break;
                    case 8:
                        if ((crData[input.bytePos] & 0x08) == 0x08) isData[counter] = @"Active";
                        break;
                    case 16:
                        if ((crData[input.bytePos] & 0x10) == 0x10) isData[counter] = @"Active";
                        break;
                    case 32:
                        if ((crData[input.bytePos] & 0x20) == 0x20) isData[counter] = @"Active";
                        break;
                    case 64:
                        if ((crData[input.bytePos] & 0x40) == 0x40) isData[counter] = @"Active";
                        break;
                    case 128:
                        if ((crData[input.bytePos] & 0x80) == 0x80) isData[counter] = @"Active";
                        break;
                    default:
                        isData[counter] = @"BaseException";
                        break;
                }

                counter++;
            }

            return isData;
        }

        /// <summary>
        /// Uses the raw reply but reads one byte further in, so BytePos counts from the reply's
        /// second byte: BytePos 0 reads aD[1]. A clear bit leaves the slot null.
        /// </summary>
        private string[] RefreshInputSignalsAudi()
        {
            var success = false;
            var lastBlockId = 0;
            var counter = 0;
            var crData = new byte[0];
            var isData = new string[controlModule.InputSignals.Length];
            foreach (var input in controlModule.InputSignals)
            {
                if (!success)
                {
                    crData = vehicleConnector.SendRead(input.requestBlock);
                    lastBlockId = input.BlockId;
                }
                else
                {
                    if (lastBlockId != input.BlockId)
                    {
                        crData = vehicleConnector.SendRead(input.requestBlock);
                        lastBlockId = input.BlockId;
                    }
                }

                if (crData.Length == 0) continue;

                success = true;
                switch (input.BitPos)
                {
                    case 1:
                        // The +1 offset applies in every BitPos case, so a reply must be at least
                        // BytePos + 2 bytes long or the index throws.
                        if ((crData[input.bytePos + 1] & 0x01) == 0x01) isData[counter] = @"Active";
                        break;
                    case 2:
                        if ((crData[input.bytePos + 1] & 0x02) == 0x02) isData[counter] = @"Active";
                        break;
                    case 4:
                        if ((crData[input.bytePos + 1] & 0x04) == 0x04) isData[counter] = @"Active";
                        break;
                    case 8:
                        if ((crData[input.bytePos + 1] & 0x08) == 0x08) isData[counter] = @"Active";
                        break;
                    case 16:
                        if ((crData[input.bytePos + 1] & 0x10) == 0x10) isData[counter] = @"Active";
                        break;
                    case 32:
                        if ((crData[input.bytePos + 1] & 0x20) == 0x20) isData[counter] = @"Active";
                        break;
                    case 64:
                        if ((crData[input.bytePos + 1] & 0x40) == 0x40) isData[counter] = @"Active";
                        break;
                    case 128:
                        if ((crData[input.bytePos + 1] & 0x80) == 0x80) isData[counter] = @"Active";
                        break;
                    default:
                        isData[counter] = @"BaseException";
                        break;
                }

                counter++;
            }

            return isData;
        }

        /// <summary>
        /// Dispatches the reading of measurements. For the protocol and format pairs that
        /// CreateActualValueView sets up with a definition, this chooses the reader that fetches
        /// all values with one 0x21 0xF0 request; the other pairs read each value with its own
        /// RequestBlock. "Iso9141" and the two J1850 strings return an empty array without setting
        /// CommErrors.
        /// </summary>
        public string[] RefreshActualValuesView()
        {
            var avData = new string[0];
            switch (controlModule.ProtocolConfig.Protocol)
            {
                case "BmwDs2":
                    return RefreshActualValuesViewBmwDs2();
                case "Kwp2000Fast":
                case "Kwp2000Slow":
                case "Kwp2000":
                    if (controlModule.FaultCodeFormat == "None") return RefreshActualValuesMfk2();
                    if (controlModule.FaultCodeFormat == "Vag") return RefreshActualValuesVag();
                    if (controlModule.FaultCodeFormat == "Bmw") return RefreshActualValuesKWP2K();
                    if (controlModule.FaultCodeFormat == "Me73") return RefreshActualValuesKWP2KFerrariMe73();
                    // Reached only when the format matches none of the four checked above. As in
                    // the setup method, this indexes the first selected value, so at least one
                    // must be selected.
                    if (controlModule.SelectedActualValues[0].BlockId > 0) return RefreshActualValuesKWP2K();
                    return RefreshActualValuesMfk();
                case "BmwKwp2000":
                    return RefreshActualValuesBMW2K();
                case "Iso9141":
                case "J1850Pwm":
                case "J1850Vpw":
                    break;
                case "Can11Bit500K":
                    return RefreshActualValuesCan11Bit500K();
                case "Can11Bit250K":
                case "Can29Bit500K":
                    // A positive BlockId on the first value selects per-value block requests.
                    // Otherwise the combined read is used, which relies on the definition sent
                    // during setup when that value's BlockId was zero.
                    if (controlModule.SelectedActualValues[0].BlockId > 0) return RefreshActualValuesBMWBlock();
                    return RefreshActualValuesMfk2();
                case "Can29Bit250K":
                    return RefreshActualValuesMfk2();
                case "Iso14230":
                    return RefreshActualValuesAlfaRomeo();
                case "Kwp1281":
                    if (controlModule.FaultCodeFormat == "Mfk2") return RefreshActualValuesMfk();
                    return RefreshActualValuesKwp1281BMW();
                case "VagKwp1281":
                    return RefreshActualValuesVagKwp1281();
                default:
                    controlModule.CommErrors = new ComError {desc = "Unknown protocol: " + controlModule.ProtocolConfig.Protocol};
                    break;
            }

            return avData;
        }

        /// <summary>
        /// Builds a request from each value's first RequestBlock byte. 0x20, 0x00, 0x7E and 0x01
        /// give the four bytes 01 Length b0 b1; other one-byte blocks are sent alone; 0x08 and 0x14
        /// send both bytes; 0x31 gives 19 Length 31 b1. x advances for every value, so slot
        /// positions always match SelectedActualValues, and a reply that is too short leaves that
        /// slot null.
        /// </summary>
        private string[] RefreshActualValuesViewBmwDs2()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            var dataBlock = new byte[0];
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                byte[] request = null;
                // These checks run in order, so the one-byte branch below is only reached when the
                // first byte is none of the four listed here.
                if (actVal.RequestBlock[0] == 0x20 || actVal.RequestBlock[0] == 0x00 ||
                    actVal.RequestBlock[0] == 0x7E || actVal.RequestBlock[0] == 0x01)
                {
                    request = new byte[4];
                    request[0] = 0x01;
                    request[1] = (byte) actVal.Length;
                    request[2] = actVal.RequestBlock[0];
                    request[3] = actVal.RequestBlock[1];
                }
                else if (actVal.RequestBlock.Length == 1)
                {
                    request = dataBlock.Length == 0 ? new[] {actVal.RequestBlock[0]} : new byte[0];
                }
                else if (actVal.RequestBlock[0] == 0x08 || actVal.RequestBlock[0] == 0x14)
                {
                    request = new[] {actVal.RequestBlock[0], actVal.RequestBlock[1]};
                }
                else if (actVal.RequestBlock[0] == 0x31)
                {
                    request = new byte[] {0x19, (byte) actVal.Length, actVal.RequestBlock[0], actVal.RequestBlock[1]};
                }

                var aD = vehicleConnector.SendRead(request);
                // Requires BytePos + Length bytes in the raw reply. Example: BytePos 3 and Length
                // 2 need at least 5 bytes and copy aD[3] and aD[4].
                if (aD.Length >= actVal.Length + actVal.BytePos)
                {
                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = aD[actVal.BytePos + i];
                    actValArray[x] = Calcs.CalculateActualValue(actVal);
                }

                x++;
            }

            return actValArray;
        }

        /// <summary>
        /// Requests are 0x22 followed by the whole RequestBlock. The identifier is the first two
        /// RequestBlock bytes read by BitConverter in machine byte order, and a value whose
        /// identifier equals the previous one reuses the last reply. Data starts three bytes into
        /// the reply. A too-short reply gives "**", and null entries are skipped without using a
        /// slot.
        /// </summary>
        private string[] RefreshActualValuesCan11Bit500K()
        {
            var avData = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            var lastIdentifier = 0;
            var response = new byte[0];
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                if (actVal is null) continue;

                // Needs at least two RequestBlock bytes, otherwise BitConverter throws.
                int identifier = BitConverter.ToUInt16(actVal.RequestBlock, 0);
                if (identifier != lastIdentifier)
                {
                    var request = new byte[actVal.RequestBlock.Length + 1];
                    request[0] = 0x22;
                    Array.Copy(actVal.RequestBlock, 0, request, 1, actVal.RequestBlock.Length);
                    response = vehicleConnector.SendRead(request);
                }

                lastIdentifier = identifier;
                // The check only proves that the first data byte exists; a Length that reaches
                // past the end of the reply makes the copy below throw.
                if (response.Length > actVal.BytePos + 3)
                {
                    // Formula types 500 and 501 take everything after the three leading bytes.
                    // RawValue is resized and Length is overwritten on the shared object, so a
                    // 10-byte reply sets Length to 7, and that length persists into later
                    // refreshes.
                    if (actVal.FormulaType == 500 || actVal.FormulaType == 501)
                    {
                        actVal.RawValue = new byte[response.Length - 3];
                        actVal.Length = response.Length - 3;
                    }

                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = response[actVal.BytePos + i + 3];
                    avData[x] = Calcs.CalculateActualValueBMW(actVal);
                    x++;
                }
                else
                {
                    avData[x] = @"**";
                    x++;
                }
            }

            return avData;
        }

        /// <summary>
        /// Sends each value's RequestBlock unchanged and accepts only replies whose first byte is
        /// 0x6C. x advances only on success, so accepted results are packed at the front: with
        /// values A, B and C where B is rejected, the result is [A, C, null].
        /// </summary>
        private string[] RefreshActualValuesBMWBlock()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                // BytePos indexes the raw reply including its first byte.
                if (aD.Length != 0 && aD[0] == 0x6C)
                {
                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = aD[actVal.BytePos + i];
                    actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                    x++;
                }
            }

            return actValArray;
        }

        /// <summary>
        /// Accepts any reply longer than three bytes and reads the data starting three bytes in.
        /// Results are packed the same way, so a rejected value shifts the ones after it forward.
        /// </summary>
        private string[] RefreshActualValuesAlfaRomeo()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                if (aD.Length > 3)
                {
                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = aD[actVal.BytePos + i + 3];
                    actValArray[x] = Calcs.CalculateActualValue(actVal);
                    x++;
                }
            }

            return actValArray;
        }

        /// <summary>
        /// The first reply byte is compared with 0x61, 0x62, 0x6C, 0x70 and 0xA0 in turn. These are
        /// mutually exclusive, so at most one block runs per value, and any other first byte
        /// produces no slot. An out-of-range index inside a copy is swallowed per byte, leaving
        /// that RawValue byte from the previous read.
        /// </summary>
        private string[] RefreshActualValuesBMW2K()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                if (aD.Length != 0)
                {
                    // The blocks for 0x61, 0x62, 0x6C and 0x70 copy from BytePos in the raw reply.
                    // Results are packed, because x moves only when a block runs.
                    if (aD[0] == 0x61)
                    {
                        for (var i = 0; i < actVal.Length; i++)
                        try
                        {
                            actVal.RawValue[i] = aD[actVal.BytePos + i];
                        }
                        catch
                        {
                            // ignored
                        }

                        actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                        x++;
                    }
                }

                if (aD.Length != 0)
                {
                    if (aD[0] == 0x62)
                    {
                        for (var i = 0; i < actVal.Length; i++)
                        try
                        {
                            actVal.RawValue[i] = aD[actVal.BytePos + i];
                        }
                        catch
                        {
                            // ignored
                        }

                        actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                        x++;
                    }
                }

                if (aD.Length != 0)
                {
                    if (aD[0] == 0x6C)
                    {
                        for (var i = 0; i < actVal.Length; i++)
                        try
                        {
                            actVal.RawValue[i] = aD[actVal.BytePos + i];
                        }
                        catch
                        {
                            // ignored
                        }

                        actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                        x++;
                    }
                }

                if (aD.Length != 0)
                {
                    if (aD[0] == 0x70)
                    {
                        for (var i = 0; i < actVal.Length; i++)
                        try
                        {
                            actVal.RawValue[i] = aD[actVal.BytePos + i];
                        }
                        catch
                        {
                            // ignored
                        }

                        actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                        x++;
                    }
                }

                if (aD.Length != 0)
                {
                    // For this first byte the data is taken two bytes earlier: BytePos 4 reads
                    // from aD[2] onward.
                    if (aD[0] == 0xA0)
                    {
                        for (var i = 0; i < actVal.Length; i++)
                        try
                        {
                            actVal.RawValue[i] = aD[actVal.BytePos + i - 2];
                        }
                        catch
                        {
                            // ignored
                        }

                        actValArray[x] = Calcs.CalculateActualValueBMW(actVal);
                        x++;
                    }
                }
            }

            return actValArray;
        }

        /// <summary>
        /// Strips the header and acknowledgement, then copies Length bytes starting at BytePos.
        /// Results are packed: skipped values leave null slots at the end.
        /// </summary>
        private string[] RefreshActualValuesKWP2K()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;

            foreach (var actVal in controlModule.SelectedActualValues)
            {
                // Only modules whose ModuleID is "40" get a 10 ms pause before each request.
                if (controlModule.ModuleID == "40")
                    Thread.Sleep(10);

                var aD = StringFunctions.RemoveResponseHeaderAndAckKwp2000(
                    vehicleConnector.SendRead(actVal.RequestBlock));

                // Strictly greater is required, so the data must run at least one byte past the
                // value. Example: BytePos 2 and Length 2 need at least 5 stripped bytes.
                if (aD.Length <= actVal.BytePos + actVal.Length) continue;

                for (var i = 0; i < actVal.Length; i++)
                    actVal.RawValue[i] = aD[actVal.BytePos + i];

                // The formula set depends on the static ControlModule.ProductId and not on this
                // instance's module, so every instance chooses the same way.
                actValArray[x] = DiagnoseFramework.ControlModule.ProductId == 2
                    ? Calcs.CalculateActualValueBMW(actVal)
                    : Calcs.CalculateActualValue(actVal);

                x++;
            }

            return actValArray;
        }

        /// <summary>
        /// Each reply goes through Calcs.RemoveResponseByLength with 2 before BytePos is applied.
        /// Results are packed, and a value whose data is too short leaves no slot.
        /// </summary>
        private string[] RefreshActualValuesVag()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            string units = null;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = Calcs.RemoveResponseByLength(vehicleConnector.SendRead(actVal.RequestBlock), 2);

                // Unlike the stripped-header reader above, an exact fit is enough here: BytePos 2
                // and Length 2 need 4 bytes.
                if (aD.Length < actVal.BytePos + actVal.Length) continue;

                for (var i = 0; i < actVal.Length; i++)
                    actVal.RawValue[i] = aD[actVal.BytePos + i];

                // When the first copied byte is 0x25, the next two copied bytes are looked up in
                // the module's table with type 4 instead of going through the formula.
                if (actVal.RawValue[0] == 0x25)
                {
                    actValArray[x] = ComputeVagAdaptValue1(4, actVal.RawValue[1], actVal.RawValue[2]);
                }
                else
                {
                    // units is not reset between values, so whatever this call leaves in it
                    // carries over to the next value before being copied to Units.
                    actValArray[x] = Calcs.ComputeVAGAV(actVal, ref units);
                    actVal.Units = units;
                }

                x++;
            }

            return actValArray;
        }

        private string AdaptationType(byte[] data, out string sAdaptData)
        {
            sAdaptData = "";
            if (data.Length < 3)
                return "";
            return data[0] == 0x25 ? ComputeVagAdaptValue1(4, data[1], data[2]) : Calcs.ComputeVagAdaptValue1(data, ref sAdaptData);
        }

        /// <summary>
        /// Scans the table linearly and returns the description of the first row whose type and
        /// both bytes match. A null table returns a fixed message, and no match returns an empty
        /// string. Example: type 4 with bytes 0x01 and 0x02 matches only a row holding exactly 4,
        /// 0x01 and 0x02.
        /// </summary>
        private string ComputeVagAdaptValue1(byte adptionType, byte byte1, byte byte2)
        {
            if (controlModule.VAGLookups == null)
                return "VagLookup is empty";
            for (var i = 0; i <= controlModule.VAGLookups.GetUpperBound(0); i++)
            {
                if (controlModule.VAGLookups[i].type == adptionType && byte1 == controlModule.VAGLookups[i].byte_1 &&
                    byte2 == controlModule.VAGLookups[i].byte_2)
                    return controlModule.VAGLookups[i].description;
            }

            return "";
        }

        /// <summary>
        /// Accepts a reply whose first byte equals the request's first byte plus 0x40; for example,
        /// request 0x21 expects 0x61. The sum is an int, so a request byte of 0xC0 or more can
        /// never match. Data starts two bytes in, and results are packed.
        /// </summary>
        private string[] RefreshActualValuesVagKwp1281()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                // The first check keeps an empty reply from reaching the index.
                if (aD.Length != 0 && aD[0] == actVal.RequestBlock[0] + 0x40)
                {
                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = aD[actVal.BytePos + i + 2];
                    actValArray[x] = Calcs.CalculateActualValue(actVal);
                    x++;
                }
            }

            return actValArray;
        }

        /// <summary>
        /// Applies the same acceptance rule, two-byte data offset and formula as the preceding
        /// reader; the two differ only in which dispatch branch reaches them.
        /// </summary>
        private string[] RefreshActualValuesKwp1281BMW()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                if (aD.Length != 0 && aD[0] == actVal.RequestBlock[0] + 0x40)
                {
                    for (var i = 0; i < actVal.Length; i++)
                        actVal.RawValue[i] = aD[actVal.BytePos + i + 2];
                    actValArray[x] = Calcs.CalculateActualValue(actVal);
                    x++;
                }
            }

            return actValArray;
        }

        /// <summary>
        /// Accepts a reply only when it is longer than four bytes and byte 4 is 0x61. Data starts
        /// five bytes in, so BytePos 0 reads aD[5], and a separate Calcs formula formats the value.
        /// Results are packed.
        /// </summary>
        private string[] RefreshActualValuesKWP2KFerrariMe73()
        {
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var x = 0;
            foreach (var actVal in controlModule.SelectedActualValues)
            {
                var aD = vehicleConnector.SendRead(actVal.RequestBlock);
                // A single condition rejects both a short reply and a wrong byte at offset 4.
                if (aD.Length <= 4 || aD[4] != 0x61)
                    continue;

                for (var i = 0; i < actVal.Length; i++)
                    actVal.RawValue[i] = aD[actVal.BytePos + i + 5];

                actValArray[x] = Calcs.CalculateActualValueFerrariMe73(actVal);
                x++;
            }

            return actValArray;
        }

        /// <summary>
        /// One 0x21 0xF0 request returns all selected values back to back, in the same order the
        /// define helpers listed them. Example: lengths 2, 1 and 2 need at least 5 bytes; bytes 0
        /// and 1 go to the first value, byte 2 to the second, and bytes 3 and 4 to the third.
        /// </summary>
        private string[] RefreshActualValuesMfk()
        {
            var dataCmd = new byte[] {0x21, 0xF0};
            var currentByte = 0;
            var actValArray = new string[controlModule.SelectedActualValues.Length];
            var counter = 0;
            var rawValues = StringFunctions.RemoveResponseHeader(vehicleConnector.SendRead(dataCmd),
                controlModule.ProtocolConfig.Protocol);

            //dataLength berechnen
            var dataLength = 0;
            var i = 0;
            // A null entry stops the method before any bytes are used, and it returns an array
            // that is all null.
            while (i < controlModule.SelectedActualValues.Length)
            {
                var av = controlModule.SelectedActualValues[i];
                if (av == null)
                    return actValArray;
                dataLength = dataLength + av.Length;
                i++;
            }

            // A reply shorter than the combined lengths puts "WrongEcuProtocol" in slot 0 and
            // leaves the rest null.
            if (rawValues.Length < dataLength)
            {
                actValArray[0] = "WrongEcuProtocol";
                return actValArray;
            }

            // CalculateActualValue runs after each copied byte, so only the last call, made once
            // all Length bytes are in place, decides the slot's text.
            foreach (var av in controlModule.SelectedActualValues)
            {
                for (var x = 0; x < av.Length; x++)
                {
                    av.RawValue[x] = rawValues[currentByte];
                    currentByte++;
                    actValArray[counter] = Calcs.CalculateActualValue(av);
                }

                counter++;
            }

            return actValArray;
        }

        /// <summary>
        /// Reads all values with one 0x21 0xF0 request and walks the reply with a running index i,
        /// assigning bytes in selection order. It retries once if the first answer comes back
        /// empty.
        /// </summary>
        private string[] RefreshActualValuesMfk2()
        {
            var request = new byte[] {0x21, 0xF0};
            var i = 0;
            var j = 0;
            var avData = new string[controlModule.SelectedActualValues.Length];
            var data = StringFunctions.RemoveCommandID(vehicleConnector.SendRead(request));
            // After the retry, an empty reply is still processed: no bytes are copied, and every
            // value is formatted from the RawValue it already held.
            if (data.Length == 0)
                data = StringFunctions.RemoveCommandID(vehicleConnector.SendRead(request));
            foreach (var value in controlModule.SelectedActualValues)
            {
                try
                {
                    for (var k = 0; k < value.Length; k++)
                    {
                        // i advances even past the end of the data, so once the reply runs out,
                        // every later value keeps its old bytes instead of taking misaligned ones.
                        if (i < data.Length)
                            value.RawValue[k] = data[i];
                        i++;
                        avData[j] = Calcs.CalculateActualValueBMW(value);
                    }

                    j++;
                }
                catch
                {
                    // Any exception during copying or formatting ends the refresh and returns the
                    // array stored by the last call that completed, which is null if none has
                    // completed yet.
                    return actValArray;
                }
            }

            actValArray = avData;
            return avData;
        }

        private string[] RefreshActualValuesMfk2BMW()
        {
            var request = new byte[] {0x21, 0xF0};
            var i = 0;
            var j = 0;
            var avData = new string[controlModule.SelectedActualValues.Length];
            var data = StringFunctions.RemoveCommandID(vehicleConnector.SendRead(request));
            if (data.Length == 0)
                data = StringFunctions.RemoveCommandID(vehicleConnector.SendRead(request));
            foreach (var value in controlModule.SelectedActualValues)
            {
                try
                {
                    for (var k = 0; k < value.Length; k++)
                    {
                        if (i < data.Length)
                            value.RawValue[k] = data[i];
                        i++;
                        avData[j] = Calcs.CalculateActualValueBMW(value);
                    }

                    j++;
                }
                catch
                {
                    return actValArray;
                }
            }

            actValArray = avData;
            return avData;
        }

        #endregion
    }
}
