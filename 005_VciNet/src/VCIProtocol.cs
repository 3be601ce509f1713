/*
 * Implements IProtocol on top of a Vci by wrapping each request in a VciMessage and returning the
 * Payload of the reply from Vci.SendReadVCIMessage. Initialize sends a CONFIG_PROTOCOL frame built
 * from the stored ProtocolConfig plus the first initial command. Later traffic goes out as
 * PROTOCOL_SEND_READ, PROTOCOL_SEND or PROTOCOL_READ frames. Keep-alive and disconnect are
 * one-byte requests routed through SendRead. The ProtocolConfig and Vci given to the constructor
 * are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiagnoseFramework;
using NLog;

namespace VciNet
{
    internal class VCIProtocol : IProtocol
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ProtocolConfig _protocolConfig;
        private readonly Vci _vci;

        internal VCIProtocol(ProtocolConfig protocolConfig, Vci vci)
        {
            _protocolConfig = protocolConfig;
            _vci = vci;
        }

        ~VCIProtocol()
        {
            
        }

        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            // Only the first entry of initialCommands is sent, so an empty list throws here and
            // any further entries are ignored.
            var initialCommand = new VciMessage(_protocolConfig, initialCommands[0]);
            var configResponse = _vci.SendReadVCIMessage(initialCommand);
            _logger.Info("Init Request: " + StringFunctions.ConvertBytesToHexString(initialCommands[0]));
            _logger.Info("Init Result : " + StringFunctions.ConvertBytesToHexString(configResponse.Payload));

            /* Convert payload to parts if multiple responses */
            initResults = new List<byte[]>();
            // For KWP1281 the reply is split on 0x20 separators, e.g. payload 01 02 20 05 20 07 08
            // 20 yields {01 02} and {07 08}, since the one-byte block {05} is dropped; bytes after
            // the last 0x20 are never added.
            if (_protocolConfig.Protocol == "KWP1281")
            {
                var initResponseBlockStart = 0;
                for (var cnt = 0; cnt < configResponse.Payload.Length; cnt++)
                {
                    if (configResponse.Payload[cnt] == 0x20)
                    {
                        var initResponse = new byte[cnt - initResponseBlockStart];
                        Array.Copy(configResponse.Payload, initResponseBlockStart, initResponse, 0, cnt - initResponseBlockStart);
                        // Blocks of zero or one byte, such as those between adjacent separators,
                        // are skipped.
                        if (initResponse.Length > 1)
                        {
                            initResults.Add(initResponse);
                        }
                        initResponseBlockStart = cnt + 1;
                    }
                }
            }
            else
            {
                // Every other protocol gets the whole reply payload back as a single result.
                initResults = new List<byte[]> { configResponse.Payload };
            }
            // Success needs at least two payload bytes and a nonzero first byte; initResults is
            // filled whether or not this test passes.
            if (configResponse.Payload.Length > 1 && configResponse.Payload[0] > 0x00)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tell the interface to connect to the vehicle
        /// </summary>
        /// <returns>true if success</returns>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            var initialCommandMsg = new VciMessage(_protocolConfig, initialCommand[0].command);
            var configResponse = _vci.SendReadVCIMessage(initialCommandMsg);
            _logger.Info("Init Request: " + StringFunctions.ConvertBytesToHexString(initialCommand[0].command));
            _logger.Info("Init Result: " + StringFunctions.ConvertBytesToHexString(configResponse.Payload));
            // Unlike the list overload, this one checks only the payload length and not the first
            // byte.
            if (configResponse.Payload.Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keepalive
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            // A fixed one-byte 0x3E tester-present request is sent through SendRead and its reply
            // is discarded.
            var keepAliveCommands = new byte[1];
            keepAliveCommands[0] = 0x3E; /* Keep tester present */
            SendRead(keepAliveCommands);
        }

        public void ConfigureInterfaceForSimulation()
        {
            //Do nothing
        }

        /// <summary>
        /// Tell the interface to disconnect
        /// </summary>
        public void Disconnect()
        {
            // The 0x82 disconnect byte goes out only when the protocol string is exactly KWP2000
            // or TP16; spellings such as KWP-2000 that VciMessage accepts send nothing.
            if (_protocolConfig.Protocol == "KWP2000" || _protocolConfig.Protocol == "TP16")
            {
                var disConnectCommand = new[] { (byte)0x82 };
                SendRead(disConnectCommand);
            }
        }

        /// <summary>
        /// Send a message then waits for a response
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            // Each buffer makes its own round trip in list order, and the replies come back in
            // that same order.
            return dataToSend.Select(SendRead).ToList();
        }

        /// <summary>
        /// Send a message then waits for a response
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            var vciMessage = new VciMessage(VCICommand.PROTOCOL_SEND_READ, dataToSend);
            // Only the reply Payload is returned, so the reply's Command and Valid are not checked
            // here.
            return _vci.SendReadVCIMessage(vciMessage).Payload;
        }

        /// <summary>
        /// Just wait for a response
        /// </summary>
        public byte[] Read()
        {
            // The read request carries one zero byte as data, giving the frame 00 03 84 00.
            var sendData = new byte[1];
            var vciMessage = new VciMessage(VCICommand.PROTOCOL_READ, sendData);
            return _vci.SendReadVCIMessage(vciMessage).Payload;
        }


        /// <summary>
        /// Just send a message without waiting for a response
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            var vciMessage = new VciMessage(VCICommand.PROTOCOL_SEND, dataToSend);
            // The reply is discarded.
            _vci.SendReadVCIMessage(vciMessage);
        }
    }
}
