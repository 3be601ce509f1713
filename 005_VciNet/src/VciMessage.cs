/*
 * Models one frame exchanged with the VCI: byte 0x00, a length byte equal to data length plus 2, a
 * VCICommand byte, then the data. One constructor parses received bytes into Command and Payload
 * and sets Valid. Another frames a command and its data for sending. A third builds a
 * CONFIG_PROTOCOL frame whose data encodes a ProtocolConfig plus an initial command. RawData holds
 * the wire bytes and Payload holds the data without the header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DiagnoseFramework;

namespace VciNet
{
    public class VciMessage
    {
        public VciMessage()
        {
            // Do nothing
        }

        public VciMessage(byte[] vciData)
        {
            // Input of 64 bytes or fewer is copied into a zero-filled 64-byte buffer; longer input
            // keeps its own length.
            if (vciData.Length < 65)
            {
                RawData = new byte[64];
            }
            else
            {
                RawData = new byte[vciData.Length];
            }
            vciData.CopyTo(RawData, 0);
            // Frames under 3 bytes or with a length byte below 2 leave Payload null and Valid
            // false.
            if (vciData.Length < 3 || vciData[1] < 2)
            {
                // We need minimum 1 byte for length, 1 byte command)
                return;
            }
            // The length byte equals data length plus 2, so it must be below the buffer length,
            // e.g. 00 04 82 AA BB passes (4 < 5) and gives Command 0x82 and Payload AA BB.
            if (vciData[1] >= vciData.Length)
            {
                // The stated length does not fit in the received data
                return;
            }
            // Copy  the data without the header
            Payload = new byte[vciData[1]-2];
            // Any byte is accepted as Command, including values not named in VCICommand.
            Command = (VCICommand)vciData[2];
            for (var i = 0; i < Payload.Length; i++)
            {
                Payload[i] = vciData[i+3];
            }
            Valid = true;
        }

        /// <summary>
        /// Frames a command as 0x00, length, command, data.
        /// </summary>
        public VciMessage(VCICommand command, byte[] data)
        {
            // Copy the data into the array, place the command in first byte, then the size in second byte and data in the rest
            Payload = new byte[data.Length];
            data.CopyTo(Payload, 0);
            Command = command;

            // For example, data 3E with PROTOCOL_SEND_READ gives RawData 00 03 82 3E.
            RawData = new byte[data.Length + 3];
            data.CopyTo(RawData, 3);
            RawData[0] = 0x00;
            RawData[1] = (byte)(data.Length +2);
            RawData[2] = (byte)command;

            // Data of up to 253 bytes fits, giving length byte 255; anything longer makes RawData
            // exceed 256 bytes and throws.
            if (RawData.Length > 256)
            {
                throw new Exception("Message length is too large");
            }
        }

        public VciMessage(ProtocolConfig protocolConfig, byte[] initialCommand)
        {
            // The data block holds 20 settings bytes, the command starting at offset 20, and 3
            // trailing bytes left at zero.
            var rawData = new byte[initialCommand.Length + 23];
            // Names are matched case-sensitively, which is why spelling variants are listed; an
            // unlisted name leaves byte 0 at zero.
            switch (protocolConfig.Protocol)
            {
                case "DCAN":
                    rawData[0] = 0x01;
                    break;
                case "UDS":
                case "UDS2":
                    rawData[0] = 0x02;
                    break;
                case "TP16":
                case "TP12":
                    rawData[0] = 0x03;
                    break;
                case "TP20":
                    rawData[0] = 0x04;
                    break;
                case "KWP-2000":
                case "KWP2000":
                case "Kwp2000":
                case "Iso14230":
                    rawData[0] = 0x06;
                    break;
                case "KWP-2000Lite":
                case "KWP2000LITE":
                case "KWP2000Lite":
                    rawData[0] = 0x07;
                    break;
                case "KWP-FAST":
                case "KWP-Fast":
                case "KWPFast":
                case "KWPFAST":
                    rawData[0] = 0x08;
                    break;
                case "DS2":
                case "BmwDs2":
                    rawData[0] = 0x09;
                    break;
                case "DS3":
                    rawData[0] = 0x0B;
                    break;
                case "BMW-Find":
                case "BMW-FIND":
                case "BMWFind":
                case "BMWFIND":
                    rawData[0] = 0x10;
                    break;
                case "KWP1281":
                case "Kwp1281":
                case "VagKwp1281":
                    rawData[0] = 0x0A;
                    break;
                case "BMWUDS":
                    rawData[0] = 0x11;
                    break;
                case "ISOCAN":
                case "ISOCan":
                case "ISO":
                    rawData[0] = 0x13;
                    break;
            }

            // The ids sit two bytes apart at offsets 1, 3 and 5 in host byte order; a later write
            // overwrites any bytes an earlier one spills past its two-byte slot.
            BitConverter.GetBytes(protocolConfig.SourceCanId).CopyTo(rawData, 1);
            BitConverter.GetBytes(protocolConfig.DeviceCanId).CopyTo(rawData, 3);
            BitConverter.GetBytes(protocolConfig.RouteCanId).CopyTo(rawData, 5);

            // A null InitType is set to FAST before the lookup, so ToUpper is never called on
            // null.
            if (protocolConfig.InitType == null)
            {
                protocolConfig.InitType = "FAST";
            }

            // Matching is case-insensitive through ToUpper, and unknown init types are encoded as
            // 0.
            switch (protocolConfig.InitType.ToUpper())
            {
                case "FAST":
                    rawData[7] = 0x01;
                    break;
                case "SLOW":
                    rawData[7] = 0x02;
                    break;
                case "FERRARI1":
                    rawData[7] = 0x03;
                    break;
                case "SLOWCAYENNE":
                    rawData[7] = 0x04;
                    break;
                default:
                    rawData[7] = 0x00;
                    break;
            }
            rawData[8] = protocolConfig.InitAddress;
            rawData[9] = protocolConfig.MessageAddress;
            rawData[10] = protocolConfig.ToolAddress;
            rawData[11] = (byte)protocolConfig.InterByteTime;
            rawData[12] = (byte)protocolConfig.InterPacketTime;
            // The KLine value fills both byte 13 and byte 14.
            rawData[13] = protocolConfig.KLine;
            rawData[14] = protocolConfig.KLine;
            rawData[15] = protocolConfig.Type23;

            // Without RouteConfig, bytes 16 to 18 stay zero; when it is present it needs at least
            // three entries.
            if (protocolConfig.RouteConfig != null)
            {
                rawData[16] = protocolConfig.RouteConfig[0];
                rawData[17] = protocolConfig.RouteConfig[1];
                rawData[18] = protocolConfig.RouteConfig[2];
            }

            rawData[19] = (byte) initialCommand.Length;
            // A command longer than 10 bytes throws before it is copied, so no frame is built for
            // it.
            if (initialCommand.Length > 10)
            {
                throw new Exception("Initial command exceed max size of 10 bytes");
            }
            initialCommand.CopyTo(rawData, 20);

            // Copy the data into the array
            Payload = new byte[rawData.Length];
            rawData.CopyTo(Payload, 0);

            // Encapsulate this messages in a standard message to send to the vci
            Command = VCICommand.CONFIG_PROTOCOL;
            // For example, a 2-byte initial command gives a 25-byte block, length byte 27 and a
            // 28-byte RawData.
            RawData = new byte[rawData.Length + 3];
            rawData.CopyTo(RawData, 3);

            RawData[0] = 0x00;
            RawData[1] = (byte)(rawData.Length + 2);
            RawData[2] = (byte)VCICommand.CONFIG_PROTOCOL;
        }

        /// <summary>
        /// Includes the 3-byte header; a parsed frame of 64 bytes or fewer is zero-padded to 64
        /// here.
        /// </summary>
        public byte[] RawData { get; set; }

        /// <summary>
        /// Only the parsing constructor sets this, once both length checks pass.
        /// </summary>
        public bool Valid { get; set; }

        public VCICommand Command { get; set; }

        public byte[] Payload { get; set; }
    }
}
