using System.Collections.Generic;
using System.Linq;

namespace DiagnoseFramework.Diag
{
    /// <summary>
    /// KWP2000 over VW's CAN transport protocol through the MicroCAN2 box: requests go out on
    /// SourceCanId, the unit answers on DeviceCanId. A message is its 2-byte length and data, cut
    /// into frames of 7 bytes behind an op/sequence byte (op 2: more follow, op 1: last, answer
    /// with an acknowledgement B0 + next sequence). Disconnect closes the channel with A8, as the
    /// VCI does for TP16.
    /// </summary>
    public class TP16CAN : IProtocol
    {
        private const int ReplyTimeout = 500;

        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        private int _sequence;

        public TP16CAN(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        /// <summary>Only the first command is sent; its reply is the one init result.</summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            ConfigureInterfaceForSimulation();
            initResults = new List<byte[]> { SendRead(initialCommands[0]) };
            return initResults[0].Length != 0;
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
            _microCAN2.DCANInit(_protocolConfig.MessageAddress, false);
        }

        public void Disconnect()
        {
            SendRead(new byte[] { 0x82 });
            _microCAN2.CANSend(_protocolConfig.SourceCanId, new byte[] { 0xA8 }, true);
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
        /// One message, acknowledging each frame that asks for it; acknowledgements from the unit
        /// are passed over, and so is a "response pending" reply (7F sid 78). Empty on timeout.
        /// </summary>
        public byte[] Read()
        {
            var message = new List<byte>();
            while (true)
            {
                byte[] frame = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(ReplyTimeout, out _));
                if (frame.Length == 0)
                {
                    return new byte[0];
                }
                int op = frame[0] >> 4;
                if (op > 3)
                {
                    continue;
                }
                message.AddRange(frame.Skip(1));
                if (op < 2)
                {
                    _microCAN2.CANSend(_protocolConfig.SourceCanId, new[] { (byte)(0xB0 | ((frame[0] + 1) & 0x0F)) }, true);
                }
                if (op % 2 == 1)
                {
                    break;
                }
            }
            byte[] data = message.Skip(2).Take(message[0] << 8 | message[1]).ToArray();
            return data.Length == 3 && data[0] == 0x7F && data[2] == 0x78 ? Read() : data;
        }

        public void Send(byte[] dataToSend)
        {
            var message = new byte[] { (byte)(dataToSend.Length >> 8), (byte)dataToSend.Length }.Concat(dataToSend).ToArray();
            for (int offset = 0; offset < message.Length; offset += 7)
            {
                bool last = offset + 7 >= message.Length;
                byte control = (byte)((last ? 0x10 : 0x20) | _sequence);
                _sequence = (_sequence + 1) & 0x0F;
                _microCAN2.CANSend(_protocolConfig.SourceCanId, new[] { control }.Concat(message.Skip(offset).Take(7)).ToArray(), true);
            }
        }
    }
}
