using System.Collections.Generic;
using System.Linq;

namespace DiagnoseFramework.Diag
{
    /// <summary>
    /// KWP2000 on the K-line through the MicroCAN2 box, with full address headers: format byte,
    /// MessageAddress, ToolAddress, data, checksum. InitType picks the wake-up ("Fast" fast init,
    /// "Slow" 5-baud, otherwise none); the initial command then opens the session. TP16 falls back
    /// to this when the unit does not answer on CAN.
    /// </summary>
    public class KWP2000 : IProtocol
    {
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;

        public KWP2000(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        /// <summary>Only the first command is sent; its reply is the one init result.</summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            byte initType = (byte)(_protocolConfig.InitType == Strings.KWP2000Fast ? 1 : _protocolConfig.InitType == Strings.KWP2000 ? 2 : 0);
            _microCAN2.KWP2000InitConfigure(_protocolConfig.KLine, initType, _protocolConfig.BaudRate);
            initResults = new List<byte[]> { SendRead(initialCommands[0]) };
            return initResults[0].Length > 1;
        }

        public bool Initialize(CommandContainer[] initialCommand)
        {
            return Initialize(new List<byte[]> { initialCommand[0].command }, out _);
        }

        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            SendRead(keepAliveCommand[0].command);
        }

        public void ConfigureInterfaceForSimulation()
        {
            _microCAN2.KWP2000InitConfigure(_protocolConfig.KLine, 0, _protocolConfig.BaudRate);
        }

        public void Disconnect()
        {
            SendRead(new byte[] { 0x82 });
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(SendRead).ToList();
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            return Read();
        }

        /// <summary>
        /// One frame without its header and checksum; empty when nothing arrives. A "response
        /// pending" reply (7F sid 78) is passed over for the frame that follows.
        /// </summary>
        public byte[] Read()
        {
            byte format = _microCAN2.ReadByte();
            if (format == 0)
            {
                return new byte[0];
            }
            _microCAN2.ReadByte(); // target
            _microCAN2.ReadByte(); // source
            int length = format & 0x3F;
            if (length == 0)
            {
                length = _microCAN2.ReadByte();
            }
            var data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = _microCAN2.ReadByte();
            }
            _microCAN2.ReadByte(); // checksum
            return length == 3 && data[0] == 0x7F && data[2] == 0x78 ? Read() : data;
        }

        public void Send(byte[] dataToSend)
        {
            _microCAN2.Write(ProtocolUtil.KWP2000FormatMessage(_protocolConfig.MessageAddress, _protocolConfig.ToolAddress, dataToSend));
        }
    }
}
