using System.Collections.Generic;
using NLog;

namespace DiagnoseFramework.KLineCanProtocols
{
    /// <summary>
    /// KWP1281 Protocol. Used for DKG Diag Objects
    /// </summary>
    public class DS1 : IProtocol
    {
        /// <summary>
        /// DS1 talks over a fixed line pair: the device-open message always names line 1 for both
        /// line fields, whatever KLine is configured.
        /// </summary>
        public DS1(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }
        
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes the KWP1281 protocol with the given configuration information
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            bool result = false;
            // An empty command list fails before the adapter is touched; a null list would throw
            // here instead.
            if (initialCommands.Count == 0)
            {
                log.Info("We can not initialize KWP because the KLine is null.");
                return false;
            }

            Initialize();

            // Only the first command is actually sent; success means the reply carried at least
            // one payload byte.
            byte[] init = SendRead(initialCommands[0]);
            if (init.Length != 0)
            {
                initResults.Add(init);
                result = true;
            }
            if (result)
            {
                //The DiagObjects script knows that the second command in a K-Line initialization is result no matter what.
                //So, if we get here we are good and we can just fake it and work with the script.
                for (int i = 0; i < initialCommands.Count - 1; i++)
                {
                    // Every later command is echoed back unchanged as its own result, so
                    // initResults holds one reply plus Count - 1 echoes.
                    initResults.Add(initialCommands[i + 1]);
                }
            }
            return result;
        }
        /// <summary>
        /// Initializes the KWP1281 protocol with the given configuration information
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            Initialize();

            byte[] init = SendRead(initialCommand[0].command);
            return init.Length != 0;
        }

        /// <summary>
        /// Opens the interface line so that it can be used for simulation.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
            Initialize();
        }

        /// <summary>
        /// Initializes the ECU to use K/L line 2.
        /// </summary>
        private void Initialize()
        {
            // The timeouts and command mode are set before the device-open message so the open is
            // sent with known timing on every (re)initialization.
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.CommandMode();
            byte ubrrl, ubrrh, bytedelay0, bytedelay1;
            // Inter-byte time and baud rate are both taken from the config on each open, so config
            // changes apply at the next Initialize.
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out bytedelay0, out bytedelay1);
            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out ubrrl, out ubrrh);
            byte[] deviceOpenMsg = new byte[]
            {
                0x0F, 0x02, 0x01, 0x02, 0x00, 0x08, 0x01,
                bytedelay1, bytedelay0, ubrrh, ubrrl
            };
            _microCAN2.SendMessageK2CP(deviceOpenMsg);
            _microCAN2.DeviceOpenTimeout(3);
        }

        /// <summary>
        /// Placeholder to implement a keep-alive message for KWP. I haven't found this to be necessary with the ECU's I have tested.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
        }

        /// <summary>
        /// No disconnect message for Microcans' SerialCommunication
        /// </summary>
        public void Disconnect()
        {
        }

        /// <summary>
        /// Sends and receives data defined by a list of byte[]
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            List<byte[]> toReturn = new List<byte[]>();
            foreach (byte[] commandElement in dataToSend)
            {
                toReturn.Add(SendRead(commandElement));
            }
            return toReturn;
        }

        /// <summary>
        /// Sends and receives data defined by a byte[]
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            return Read();
        }

        /// <summary>
        /// Reads a series of bytes defining a Diag Message (not a serial communications message)
        /// </summary>
        /// <returns></returns>
        public byte[] Read()
        {
            // The first frame byte is discarded. The second is the total frame length, which
            // counts three bytes around the payload.
            _microCAN2.ReadByte();
            byte len = _microCAN2.ReadByte();
            // A length of 3 or less yields an empty array, and the remaining frame bytes are then
            // left unread.
            if (len > 3)
            {
                // For example, len = 8 gives a 5-byte payload, followed by one more byte read and
                // dropped.
                var buffer = new byte[len - 3];
                for (var i = 0; i < buffer.Length; i++)
                    buffer[i] = _microCAN2.ReadByte();
                _microCAN2.ReadByte();
                _microCAN2.LogEvent("Read: " + StringFunctions.ConvertBytesToHexString(buffer));
                return buffer;
            }
            return new byte[] { };
        }

        /// <summary>
        /// Sends a byte[] array as a single Dataset (should really only be about 8, but can go up to 20ish bytes)
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _microCAN2.LogEvent("Send: " + StringFunctions.ConvertBytesToHexString(dataToSend));
            // The payload is framed with the configured message address before writing. Read
            // strips that framing, so Send and Read must stay paired.
            byte[] toSend = ProtocolUtil.BMWDS2FormatMessage(dataToSend, _protocolConfig.MessageAddress);
            _microCAN2.Write(toSend);
        }
    }
}
