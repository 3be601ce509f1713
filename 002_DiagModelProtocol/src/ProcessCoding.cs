/*
 * Reads and writes coding and user-data blocks on a control module, choosing the request layout
 * from the protocol name in the module's ProtocolConfig. Each public method branches on that name.
 * Some branches call Initialize and, when asked, run security access through ProcessSecureAccess
 * before sending; others send at once on the current session. A protocol with no branch is
 * reported as "Unknown protocol" through CommErrors unless IsProtocolWithoutCoding lists it, and
 * every unmatched path returns an empty array or false. VAGCodingRead turns a status byte of the
 * reply into a result code.
 */
using System;
using DiagnoseFramework;
using NLog;

namespace DiagModel.Protocol
{
    public class ProcessCoding : ICoding
    {
        private IControlModule _controlModule;
        private IVehicleConnector _vehicleConnector;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ProcessCoding(IControlModule controlModule, IVehicleConnector vehicleConnector)
        {
            _controlModule = controlModule;
            _vehicleConnector = vehicleConnector;
        }

        /// <summary>
        /// Creates a new ProcessSecureAccess on each call and runs its exchange on the shared
        /// connector. The branches below call it only after Initialize.
        /// </summary>
        public void SecureAccess(string seedKey)
        {
            new ProcessSecureAccess(_controlModule, _vehicleConnector).SecureAccess();
        }

        /// <summary>
        /// The protocols listed here have no coding branch; for them the methods return empty or
        /// false without setting CommErrors.
        /// </summary>
        private static bool IsProtocolWithoutCoding(string protocol)
        {
            return protocol == Protocols.ISO9141 || protocol == Protocols.KW1281 || protocol == Protocols.DS2 ||
                   protocol == Protocols.TP20 || protocol == Protocols.UDS_CAN ||
                   protocol == Protocols.KWP2000_ecu || protocol == Protocols.KWP2000_MB;
        }

        /// <summary>
        /// success becomes true only when a reply is long enough for its branch and, for UDS,
        /// echoes the identifier. Every other path returns an empty array with success false.
        /// </summary>
        public byte[] ReadCoding(byte[] blockID, bool seedKeyRequired, out bool success)
        {
            success = false;
            var protocol = _controlModule.ProtocolConfig.Protocol;

            if (protocol == Protocols.KWP2000)
            {
                _vehicleConnector.Initialize(_controlModule.CommandConnect);
                if (seedKeyRequired)
                {
                    SecureAccess(_controlModule.ProtocolConfig.SeedKey);
                }
                // blockID is sent unchanged as the whole request. Any reply longer than 2 bytes
                // counts as success before the header is stripped.
                var response = _vehicleConnector.SendRead(blockID);
                if (response.Length > 2)
                {
                    success = true;
                    return StringFunctions.RemoveResponseHeaderAndAckKwp2000(response);
                }
            }
            else if (protocol == Protocols.UDS)
            {
                // Builds a 0x22 read from the first two bytes of blockID. This branch calls no
                // Initialize, so a session must already be open. For example, blockID 06 00 with
                // reply 62 06 00 AA BB returns AA BB.
                var readCmd = new byte[] {0x22, 0x00, 0x00};
                readCmd[1] = blockID[0];
                readCmd[2] = blockID[1];
                var response = _vehicleConnector.SendRead(readCmd);
                if (response.Length > 2)
                {
                    if (response[1] == blockID[0] & response[2] == blockID[1])
                    {
                        success = true;
                        var data = new byte[response.Length - 3];
                        for (var i = 0; i < data.Length; i++)
                        {
                            data[i] = response[i + 3];
                        }
                        return data;
                    }
                }
            }
            else if (protocol == Protocols.KWP2000_fast)
            {
                // Sends 0x08 with blockID[0]. A reply longer than 2 bytes returns all but its
                // first byte, without checking any echo.
                var readCmd = new byte[] {0x08, 0x00};
                readCmd[1] = blockID[0];
                var response = _vehicleConnector.SendRead(readCmd);
                if (response.Length > 2)
                {
                    success = true;
                    var data = new byte[response.Length - 1];
                    for (var i = 0; i < data.Length; i++)
                    {
                        data[i] = response[i + 1];
                    }
                    return data;
                }
            }
            else if (protocol == Protocols.KWP2000_BMW || protocol == Protocols.KWP2000_DS2)
            {
                // Same flow as the KWP2000 branch, but a two-byte header is stripped instead.
                _vehicleConnector.Initialize(_controlModule.CommandConnect);
                if (seedKeyRequired)
                {
                    SecureAccess(_controlModule.ProtocolConfig.SeedKey);
                }
                var response = _vehicleConnector.SendRead(blockID);
                if (response.Length > 2)
                {
                    success = true;
                    return StringFunctions.RemoveResponseHeader2Byte(response);
                }
            }
            else if (!IsProtocolWithoutCoding(protocol))
            {
                // Assigning CommErrors replaces any earlier error there, and the method still
                // returns an empty array.
                _controlModule.CommErrors = new ComError
                {
                    desc = "Unknown protocol " + _controlModule.ProtocolConfig.Protocol
                };
            }

            return new byte[0];
        }

        public bool WriteCoding(byte[] blockID, bool seedKeyRequired, byte[] codingData)
        {
            var protocol = _controlModule.ProtocolConfig.Protocol;
            if (protocol == Protocols.KWP2000)
            {
                _vehicleConnector.Initialize(_controlModule.CommandConnect);
                if (seedKeyRequired)
                {
                    SecureAccess(_controlModule.ProtocolConfig.SeedKey);
                }
                // Copies blockID, then overwrites its first byte with 0x3B, so that byte serves
                // only as a placeholder. For example, blockID 21 05 with data AA sends 3B 05 AA.
                var tempCmd = new byte[blockID.Length + codingData.Length];
                blockID.CopyTo(tempCmd, 0);
                tempCmd[0] = 0x3B;
                codingData.CopyTo(tempCmd, blockID.Length);
                var response = _vehicleConnector.SendRead(tempCmd);
                // Success needs a reply of at least 2 bytes that is not a 0x7F negative response.
                if (response.Length > 1)
                {
                    if (response[0] != 0x7F)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (protocol == Protocols.UDS)
            {
                // The request is 0x2E, the two identifier bytes, then the data. As with the UDS
                // read, no Initialize happens here.
                var writeCmd = new byte[codingData.Length + 3];
                writeCmd[0] = 0x2E;
                writeCmd[1] = blockID[0];
                writeCmd[2] = blockID[1];
                codingData.CopyTo(writeCmd, 3);
                var response = _vehicleConnector.SendRead(writeCmd);
                return response.Length > 1 && response[0] != 0x7F;
            }
            if (protocol == Protocols.KWP2000_fast)
            {
                // Only module "17" is initialized before this write. Any non-empty reply counts as
                // success; its content is not checked.
                if (_controlModule.ModuleID == "17")
                {
                    _vehicleConnector.Initialize(_controlModule.CommandConnect);
                }
                var writeCmd = new byte[codingData.Length + 2];
                writeCmd[0] = 0x09;
                writeCmd[1] = blockID[0];
                codingData.CopyTo(writeCmd, 2);
                var response = _vehicleConnector.SendRead(writeCmd);
                if (response.Length != 0)
                {
                    return true;
                }
                return false;
            }
            if (protocol == Protocols.KWP2000_BMW || protocol == Protocols.KWP2000_DS2)
            {
                _vehicleConnector.Initialize(_controlModule.CommandConnect);
                if (seedKeyRequired)
                {
                    SecureAccess(_controlModule.ProtocolConfig.SeedKey);
                }
                // Built the same way as the KWP2000 write: blockID's first byte is replaced by
                // 0x3B and the data is appended.
                var writeCmd = new byte[blockID.Length + codingData.Length];
                blockID.CopyTo(writeCmd, 0);
                writeCmd[0] = 0x3B;
                codingData.CopyTo(writeCmd, blockID.Length);
                var response = _vehicleConnector.SendRead(writeCmd);
                if (response.Length > 1)
                {
                    if (response[0] != 0x7F)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (!IsProtocolWithoutCoding(protocol))
            {
                _controlModule.CommErrors = new ComError
                {
                    desc = "Unknown protocol " + _controlModule.ProtocolConfig.Protocol
                };
            }

            return false;
        }

        /// <summary>
        /// Only KWP2000_fast is served: the request is 0x02 with the block number, and the reply
        /// must echo it at byte 1 before the bytes from index 2 on are returned. KWP2000 and UDS
        /// return empty without setting an error.
        /// </summary>
        public byte[] ReadUserData(byte blockID, out bool success)
        {
            success = false;
            var protocol = _controlModule.ProtocolConfig.Protocol;
            if (protocol == Protocols.KWP2000_fast)
            {
                var readCmd = new byte[] {0x02, 0x00};
                readCmd[1] = blockID;
                var response = _vehicleConnector.SendRead(readCmd);
                if (response.Length > 2)
                {
                    if (response[1] == blockID)
                    {
                        success = true;
                        var data = new byte[response.Length - 2];
                        for (var i = 0; i < data.Length; i++)
                        {
                            data[i] = response[i + 2];
                        }
                        return data;
                    }
                }
            }
            else if (protocol != Protocols.KWP2000 && protocol != Protocols.UDS && !IsProtocolWithoutCoding(protocol))
            {
                _controlModule.CommErrors = new ComError
                {
                    desc = "Unknown protocol " + _controlModule.ProtocolConfig.Protocol
                };
            }
            return new byte[0];
        }

        public bool WriteUserData(byte blockID, byte[] codingData)
        {
            var protocol = _controlModule.ProtocolConfig.Protocol;
            if (protocol == Protocols.KWP2000_fast)
            {
                // The same 0x09 write that WriteCoding uses for KWP2000_fast, but it never
                // initializes and takes a single block byte.
                var writeCmd = new byte[codingData.Length + 2];
                writeCmd[0] = 0x09;
                writeCmd[1] = blockID;
                codingData.CopyTo(writeCmd, 2);
                var response = _vehicleConnector.SendRead(writeCmd);
                if (response.Length != 0)
                {
                    return true;
                }
                return false;
            }
            else if (protocol != Protocols.KWP2000 && protocol != Protocols.UDS && !IsProtocolWithoutCoding(protocol))
            {
                _controlModule.CommErrors = new ComError
                {
                    desc = "Unknown protocol " + _controlModule.ProtocolConfig.Protocol
                };
            }
            return false;
        }

        /// <summary>
        /// result stays 0 for other protocols, or when the stripped reply is shorter than 24 bytes.
        /// Otherwise byte 18 of the reply picks one of 1, 2, 4, 8, 16 or 32, and only 0x03 returns
        /// data.
        /// </summary>
        public byte[] VAGCodingRead(out int result)
        {
            result = 0;
            var codingData = new byte[0];
            var protocol = _controlModule.ProtocolConfig.Protocol;

            if (protocol == Protocols.KWP2000_ecu || protocol == Protocols.KWP2000_MB ||
                protocol == Protocols.KWP2000)
            {
                var cmdRead = new byte[] {0x1A, 0x9B};
                var rawCoding = StringFunctions.RemoveResponseHeaderKwp2000(_vehicleConnector.SendRead(cmdRead));
                if (rawCoding.Length < 24)
                {
                    result = 0;
                    return codingData;
                }
                switch (rawCoding[18])
                {
                    case 0x00:
                    {
                        result = 1;
                        break;
                    }
                    // Byte 18 equal to 0x03 returns bytes 19 to 21 as the coding.
                    case 0x03:
                    {
                        result = 2;
                        codingData = new byte[3];
                        for (var i = 0; i < 3; i++)
                        {
                            codingData[i] = rawCoding[i + 19];
                        }
                        break;
                    }
                    case 0x10:
                    {
                        result = 8;
                        break;
                    }
                    default:
                    {
                        // Other values are sorted by bits 4 and 5: 0x20 gives 4, 0x30 gives 16 and
                        // anything else gives 32. For example, 0x21 gives 4 and 0x12 gives 32.
                        if ((rawCoding[18] & 48) == 32)
                        {
                            result = 4;
                        }
                        else if ((rawCoding[18] & 48) == 48)
                        {
                            result = 16;
                        }
                        else
                        {
                            result = 32;
                        }
                        break;
                    }
                }
            }
            return codingData;
        }
    }
}
