/*
 * Drives a KWP2000 diagnostic session through the MicroCAN2 interface, picking one of three
 * start-up sequences from the configured InitType string and then exchanging request/response
 * pairs. The init routines put the interface in command mode and configure line, inter-byte timing
 * and baud rate before any request goes out. Every exchange runs through Send, which records the
 * request in _lastSent and writes a formatted frame, then a pause of InterPacketTime, then Read.
 * Read polls ReadMessageKLWP and matches replies against _lastSent until it sees a positive reply
 * or handles a negative one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DiagnoseFramework.Diag;
using NLog;

namespace DiagnoseFramework.KLineCanProtocols
{
    public class KWP2000Lite : IProtocol
    {
        #region Variable List

        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// The latest request given to Send; Read checks reply first bytes against its service byte
        /// and resends it after some negative replies.
        /// </summary>
        private byte[] _lastSent;

        #endregion Variable List

        #region Constructor

        public KWP2000Lite(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        #endregion Constructor

        static readonly Logger Log = LogManager.GetCurrentClassLogger();

        
        /// <summary>
        /// Dispatches on InitType. KWP2000 ignores the commands, KWP2000Fast and KWPOnCAN use only
        /// the first one, and any other type returns false. initResults is always returned empty.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            if (_protocolConfig.InitType == Strings.KWP2000)
            {
                return InitKLWP();
            }
            if (_protocolConfig.InitType == Strings.KWP2000Fast)
            {
                return InitKWPFast(initialCommands[0]);
            }
            return _protocolConfig.InitType == Strings.KWPOnCAN && InitKWPOnCAN(initialCommands[0]);
        }

        
        /// <summary>
        /// Same dispatch as the list overload, with the command bytes taken from the first
        /// container.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            if (_protocolConfig.InitType == Strings.KWP2000)
            {
                return InitKLWP();
            }
            if (_protocolConfig.InitType == Strings.KWP2000Fast)
            {
                return InitKWPFast(initialCommand[0].command);
            }
            return _protocolConfig.InitType == Strings.KWPOnCAN && InitKWPOnCAN(initialCommand[0].command);
        }

        private bool InitKLWP()
        {
            if (_protocolConfig.KLine == 3)
            {
                if (TryInitKLWP(1))
                {
                    return true;
                }
                if (TryInitKLWP(2))
                {
                    return true;
                }
            }
            else
            {
                if (TryInitKLWP(_protocolConfig.KLine))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends a 5-byte setup (0x12, MessageAddress, line, then inter-byte high and low bytes)
        /// and discards the interface's reply from ReadMessageK2CP. The init counts as successful
        /// only if a framed message then arrives through ReadMessageKLWP.
        /// </summary>
        private bool TryInitKLWP(byte kLine)
        {
            _microCAN2.CommandMode();
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out var interByteLow, out var interByteHigh);
            _microCAN2.SetTimeouts(500, 500);

            byte[] sendArray = new byte[5];
            sendArray[0] = 0x12;
            sendArray[1] = _protocolConfig.MessageAddress;
            sendArray[2] = kLine;
            sendArray[3] = interByteHigh;
            sendArray[4] = interByteLow;
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.SendMessageK2CP(sendArray);
            _microCAN2.ReadMessageK2CP();
            Log.Info("InitKWP2000: " + StringFunctions.ConvertBytesToHexString(sendArray), 1);
            return ReadMessageKLWP().Length != 0;
        }

        /// <summary>
        /// The interface reply to the 5-byte InitAddress setup must be longer than one byte before
        /// initialCommand is sent. That command must also get more than one byte back. Timeouts are
        /// cut to 250/250 first, so that exchange fails quickly.
        /// </summary>
        private bool InitKWPFast(byte[] initialCommand)
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(2500, 500);
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out _, out _);
            byte[] sendArray = new byte[5];
            sendArray[0] = 0x13;
            sendArray[1] = _protocolConfig.InitAddress;
            sendArray[2] = 0x0A;
            sendArray[3] = 0x00;
            sendArray[4] = 0x00;
            _microCAN2.SendReadK2CP(sendArray);
            byte[] initResponse = _microCAN2.ReadMessageK2CP();
            Log.Info("InitKWPFast: " + StringFunctions.ConvertBytesToHexString(initResponse), 1);
            Thread.Sleep(50);
            _microCAN2.SetTimeouts(250, 250);

            if (initResponse.Length > 1)
            {
                byte[] data = this.SendRead(initialCommand);
                Log.Info("InitKWPFastResponse: " + StringFunctions.ConvertBytesToHexString(data), 1);
                if (data.Length > 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        private bool InitKWPOnCAN(byte[] initialCommand)
        {
            if (_protocolConfig.KLine == 3)
            {
                if (TryInitKWP(1, initialCommand))
                {
                    return true;
                }
                if (TryInitKWP(2, initialCommand))
                {
                    return true;
                }
            }
            else
            {
                if (TryInitKWP(_protocolConfig.KLine, initialCommand))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one 6-byte command with line, inter-byte timing and the baud rate (split by
        /// KWPBaudToUBRR, high byte first), then discards the interface reply. initialCommand then
        /// goes through the normal SendRead path. An empty read or a single byte counts as failure.
        /// </summary>
        private bool TryInitKWP(byte kLine, byte[] initialCommand)
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out var interByteLow, out var interByteHigh);

            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out var baudL, out var baudH);

            byte[] sendArray = new byte[6];
            sendArray[0] = 0x11;
            sendArray[1] = kLine;
            sendArray[2] = interByteHigh;
            sendArray[3] = interByteLow;
            sendArray[4] = baudH;
            sendArray[5] = baudL;

            _microCAN2.SendMessageK2CP(sendArray);

            _microCAN2.ReadMessageK2CP();

            var data = this.SendRead(initialCommand);

            Log.Info("InitKWPKLineResponse: " + StringFunctions.ConvertBytesToHexString(data), 1);
                                    
            if (data.Length > 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first container is sent, and its reply is discarded.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            SendRead(keepAliveCommand[0].command);
        }

        /// <summary>
        /// Same 6-byte configuration as TryInitKWP, but the line is fixed at 0x01 and no request is
        /// sent, so nothing checks that an ECU answers.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
            _microCAN2.CommandMode();
            _microCAN2.SetTimeouts(500, 500);
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out var interByteLow, out var interByteHigh);

            _microCAN2.KWPBaudToUBRR((uint)_protocolConfig.BaudRate, out var baudL, out var baudH);

            byte[] sendArray = new byte[6];
            sendArray[0] = 0x11;
            sendArray[1] = 0x01;
            sendArray[2] = interByteHigh;
            sendArray[3] = interByteLow;
            sendArray[4] = baudH;
            sendArray[5] = baudL;

            _microCAN2.SendMessageK2CP(sendArray);

            _microCAN2.ReadMessageK2CP();
        }

        /// <summary>
        /// Sends the single-byte KWP2000 StopCommunication request (0x82) and ignores whatever
        /// comes back.
        /// </summary>
        public void Disconnect()
        {
            this.SendRead(new byte[] { 0x82 });
            
            Log.Info("Disconnect: ");
        }

        /// <summary>
        /// Requests go one at a time in list order; each result entry is the reply to the request
        /// at the same index.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(data => SendRead(data)).ToList();
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            Thread.Sleep(_protocolConfig.InterPacketTime);
            return Read();
        }

        /// <summary>
        /// Polls until a positive reply arrives: the request service byte plus 0x40, e.g. 0x5A for
        /// a 0x1A request. A 0x7F negative reply is handled by the code in its byte 2, and frames
        /// that are neither are skipped. On timeout the last frame read is returned, which may be
        /// empty, a negative reply or an unrelated frame.
        /// </summary>
        public byte[] Read()
        {
            byte[] recData;

            int startTime = ProtocolUtil.timeGetTime();
            int maxResponseTime = 400;
            bool done = false;
            // The deadline starts 400 ticks of ProtocolUtil.timeGetTime after entry and only
            // negative replies push it later.
            int timeout = startTime + maxResponseTime;
            do
            {
                recData = ReadMessageKLWP();
                if (recData.Length > 0)
                {
                    if (recData[0] == (_lastSent[0] + 0x40))
                    {                        
                        return recData;
                    }
                    if (recData[0] == 0x7F)
                    {
                        // 0x78 (response pending): the deadline moves 15000 later and the
                        // interface timeout is raised, so the next read can wait for the delayed
                        // answer.
                        if (recData[2] == 0x78)
                        {
                            timeout = timeout + 15000;
                            _microCAN2.SetTimeouts(12000, 500);
                        }
                        else if (recData[2] == 0x21)
                        {
                            // 0x21 (busy, repeat request): adds 700 to the deadline, waits 500 ms
                            // and sends the same request again.
                            timeout = timeout + 700;
                            Thread.Sleep(500);
                            Send(_lastSent);
                        }
                        else if (recData[2] == 0x22)
                        {
                            // 0x22 ends polling and returns the negative reply to the caller.
                            done = true;
                        }
                        else if (recData[2] == 0x23)
                        {                            
                            // 0x23: adds 15000 to the deadline, waits 900 ms and resends the
                            // request.
                            timeout = timeout + 15000;
                            Thread.Sleep(900);
                            Send(_lastSent);
                        }
                        else
                        {
                            // Any other negative code also ends polling with the negative reply.
                            done = true;
                        }
                    }
                }
                if (timeout < ProtocolUtil.timeGetTime())
                {                    
                    done = true;
                }
            } while (done == false);
                        
            return recData;
        }

        /// <summary>
        /// Reads one framed message: a length byte, that many payload bytes, then one trailing byte
        /// that is read and dropped. A zero length byte is logged as a timeout. If the payload runs
        /// more than 1500 ticks past the start, the partial data is dropped and an empty array is
        /// returned.
        /// </summary>
        private byte[] ReadMessageKLWP()
        {
            int startTime = ProtocolUtil.timeGetTime();
            int maxTime = startTime + 1500;

            byte msgLen = _microCAN2.ReadByte();

            if (msgLen == 0)
            {
                Log.Info("ReadTimeout");
                return new byte[0];
            }
            int len = msgLen;
            byte[] result = new byte[len];
            for (int i = 0; i < len; i++)
            {
                result[i] = _microCAN2.ReadByte();
                int currentTime = ProtocolUtil.timeGetTime();
                if (currentTime > maxTime)
                {
                    return new byte[0];
                }
            }
            _microCAN2.ReadByte();

            Log.Info("ReadMessageKLWP: " + StringFunctions.ConvertBytesToHexString(result));
            return result;
        }

        /// <summary>
        /// Stores the request for Read, then writes it wrapped by
        /// ProtocolUtil.KWP2000FormatMessageLite. A positive InterByteTime is passed on to Write;
        /// zero or less uses the plain overload.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _lastSent = dataToSend;
            if (_protocolConfig.InterByteTime > 0)
            {
                _microCAN2.Write(ProtocolUtil.KWP2000FormatMessageLite(dataToSend), _protocolConfig.InterByteTime);
            }
            else
            {
                _microCAN2.Write(ProtocolUtil.KWP2000FormatMessageLite(dataToSend));
            }
        }
    }
}
