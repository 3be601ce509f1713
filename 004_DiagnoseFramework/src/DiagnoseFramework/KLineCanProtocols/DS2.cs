using System.Collections.Generic;
using NLog;

namespace DiagnoseFramework.KLineCanProtocols
{
    /// <summary>
    /// KWP2000 protocol for Diag Objects CP.
    /// </summary>
    public class DS2 : IProtocol
    {
        public DS2(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }
        
        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes the protocol with the given configuration information
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            bool result = false;
            if (initialCommands.Count == 0)
            {
                log.Info("We can not initialize KWP because the KLine is null.");
                return false;
            }
            byte[] init;

            //Working with One Wire is quite an annoyance. Since we don't know which pin the TGW is using
            //we'll just have to go through trial and error. We're basically just sending out a few initialize messages
            //for each port until we find the right one.
            if (_protocolConfig.KLine == 3)
            {
                // Pin 2 is tried only when pin 1 gives no payload, so the adapter stays open on
                // the pin that answered.
                Initialize(1);
                init = SendRead(initialCommands[0]);
                if (init.Length != 0)
                {
                    initResults.Add(init);
                    result = true;
                }


                if (!result)
                {
                    Initialize(2);
                    init = SendRead(initialCommands[0]);
                    if (init.Length != 0)
                    {
                        initResults.Add(init);
                        result = true;
                    }
                }
            }
            else
            {
                // Any other KLine value is sent to the adapter unchecked as the line number.
                Initialize(_protocolConfig.KLine);
                init = SendRead(initialCommands[0]);
                if (init.Length != 0)
                {
                    initResults.Add(init);
                    result = true;
                }
            }

            if (result)
            {
                //The DiagObjects script knows that the second command in a K-Line initialization is result no matter what.
                //So, if we get here we are good and we can just fake it and work with the script.
                for (int i = 0; i < initialCommands.Count - 1; i++)
                {
                    // Every command after the first is echoed back unchanged as its own result.
                    // Any pin's reply counts as success.
                    initResults.Add(initialCommands[i + 1]);
                }
            }
            return result;
        }
        /// <summary>
        /// Initializes the protocol with the given configuration information
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            if (_protocolConfig.KLine == 3)
            {
                // Unlike the list overload, this one stops at the first pin that answers, so the
                // adapter stays open on the working pin.
                Initialize(1);
                byte[] init = SendRead(initialCommand[0].command);
                if (init.Length != 0)
                    return true;

                // Reached only when pin 1 gave no payload; the result then rests on pin 2 alone.
                Initialize(2);
                init = SendRead(initialCommand[0].command);
                return init.Length != 0;
            }

            Initialize(_protocolConfig.KLine);
            byte[] response = SendRead(initialCommand[0].command);
            return response.Length != 0;
        }

        /// <summary>
        /// Opens the configured K line so that it can be used for simulation.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
            // With KLine 3, simulation opens "line 3" directly rather than probing pins 1 and 2.
            Initialize(_protocolConfig.KLine);
        }

        /// <summary>
        /// Initializes the ECU to use the given line as K/L line.
        /// </summary>
        private void Initialize(byte lineToSetAsK)
        {
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.CommandMode();
            byte ubrrl, ubrrh, bytedelay0, bytedelay1;
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out bytedelay0, out bytedelay1);
            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out ubrrl, out ubrrh);
            byte[] deviceOpenMsg = new byte[]
            {
                0x0F, 0x02, lineToSetAsK, lineToSetAsK, 0x00, 0x08, 0x01,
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
            _microCAN2.ReadByte();
            byte len = _microCAN2.ReadByte();
            // The frame length includes three non-payload bytes. With a length of 3 or less
            // nothing more is consumed and an empty array is returned, which the init paths read
            // as no answer.
            if (len > 3)
            {
                var buffer = new byte[len - 3];
                for (var i = 0; i < buffer.Length; i++)
                    buffer[i] = _microCAN2.ReadByte();
                // A trailing byte after the payload is read and discarded, keeping the stream
                // aligned for the next frame.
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
            byte[] toSend = ProtocolUtil.BMWDS2FormatMessage(dataToSend, _protocolConfig.MessageAddress);
            _microCAN2.Write(toSend);
        }
    }
}
