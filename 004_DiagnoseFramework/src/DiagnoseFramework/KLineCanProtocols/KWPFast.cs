/*
 * Runs a KWP2000 session over whichever path answers first: CAN with single and segmented frames,
 * K-line at 115200 baud, or the BMWDS3 K-line setup at 9600 baud. The path found is stored in the
 * shared ProtocolConfig.CurrentKWPFastStatus. Send and ReadMessage both switch on that status to
 * choose framing, so it must be set before any exchange, and it stays set across later Initialize
 * calls. Read sits on top of ReadMessage and uses _lastSent to match positive replies and to
 * resend after busy-type negative replies.
 */
using System.Collections.Generic;
using DiagnoseFramework.Diag;
using System;
using System.Threading;

namespace DiagnoseFramework.KLineCanProtocols
{
    public class KWPFast : IProtocol
    {
        #region Variable List

        private readonly ProtocolConfig _protocolConfig;
        private readonly MicroCAN2 _microCAN2;
        /// <summary>
        /// The latest request from Send; Read matches reply service bytes against it and resends it
        /// on some negative replies.
        /// </summary>
        private byte[] _lastSent;

        #endregion Variable List

        #region Constructor

        public KWPFast(ProtocolConfig protocolConfig, MicroCAN2 microCAN2)
        {
            _protocolConfig = protocolConfig;
            _microCAN2 = microCAN2;
        }

        #endregion Constructor

        /// <summary>
        /// Wraps the first command in a container and repeats the array overload's detection;
        /// initResults is always empty. A status already stored skips detection entirely, so a
        /// repeat call returns true without touching the bus.
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            initResults = new List<byte[]>();
            var iniComData = new CommandContainer[] { new CommandContainer() };
            iniComData[0].command = initialCommands[0];


            if (_protocolConfig.CurrentKWPFastStatus == KWPFastStatus.None)
            {
                if (InitKWPCAN(iniComData))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Can;
                }
                else if (InitKWPKLine(iniComData))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Kline;
                }
                else if (InitBMWDS3(iniComData))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.BMWDS3;
                }
            }

            if (_protocolConfig.CurrentKWPFastStatus == KWPFastStatus.None)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes CAN, then K-line, then BMWDS3, keeping the first that answers. Each probe sets
        /// the status itself and resets it to None on failure, so after three misses false is
        /// returned.
        /// </summary>
        public bool Initialize(CommandContainer[] initialCommand)
        {
            if (_protocolConfig.CurrentKWPFastStatus == KWPFastStatus.None)
            {
                if (InitKWPCAN(initialCommand))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Can;
                }
                else if (InitKWPKLine(initialCommand))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Kline;
                }
                else if (InitBMWDS3(initialCommand))
                {
                    _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.BMWDS3;
                }
            }

            if (_protocolConfig.CurrentKWPFastStatus == KWPFastStatus.None)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The status is set to Can before the probe because SendRead routes by status. Any
        /// non-empty reply counts as success.
        /// </summary>
        private bool InitKWPCAN(CommandContainer[] initialCommands)
        {
            _microCAN2.DCANInit(_protocolConfig.MessageAddress, _protocolConfig.FilterCAN);
            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Can;

            if (SendRead(initialCommands[0].command).Length != 0)
            {
                return true;
            }

            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.None;
            return false;
        }
        
        /// <summary>
        /// Needs more than one byte back, whereas the CAN and BMWDS3 probes accept any non-empty
        /// reply.
        /// </summary>
        private bool InitKWPKLine(CommandContainer[] initialCommands)
        {
            _microCAN2.KWP2000InitConfigure(0x01, 0x00, 115200);
            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Kline;
            Thread.Sleep(100);

            if (SendRead(initialCommands[0].command).Length > 1)
            {
                return true;
            }

            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.None;
            return false;
        }

        private bool InitBMWDS3(CommandContainer[] initialCommands)
        {
            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.BMWDS3;
            if (_protocolConfig.KLine == 3 || _protocolConfig.KLine == 0)
            {
                KWPInitKLine(1);
                if (SendRead(initialCommands[0].command).Length != 0)
                {
                    return true;
                }
                KWPInitKLine(2);
                if (SendRead(initialCommands[0].command).Length != 0)
                {
                    return true;
                }
            }

            KWPInitKLine(_protocolConfig.KLine);
            if (SendRead(initialCommands[0].command).Length != 0)
            {
                return true;
            }

            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.None;
            return false;
        }

        /// <summary>
        /// Sends an 11-byte configuration with the line in two slots, inter-byte timing (high byte
        /// first) and a fixed 9600 baud split by KWPBaudToUBRR. It then calls
        /// ResetCommHeaders(0x03). No reply is read here; the caller's SendRead is the test of the
        /// line.
        /// </summary>
        private void KWPInitKLine(byte klineR)
        {
            _microCAN2.CommandMode();
            _microCAN2.InterByteCalc(_protocolConfig.InterByteTime, out var interByteLow, out var interByteHigh);
            _microCAN2.KWPBaudToUBRR(9600, out var baudl, out var baudh);
            byte[] sendArray = new byte[11];
            sendArray[0] = 0x0f;
            sendArray[1] = 0x03;
            sendArray[2] = klineR;
            sendArray[3] = klineR;
            sendArray[4] = 0x00;
            sendArray[5] = 0x08;
            sendArray[6] = 0x01;
            sendArray[7] = interByteHigh;
            sendArray[8] = interByteLow;
            sendArray[9] = baudh;
            sendArray[10] = baudl;
            _microCAN2.SendMessageK2CP(sendArray);
            _microCAN2.ResetCommHeaders(0x03);
        }
        
        /// <summary>
        /// Only the first container is sent; the reply is discarded.
        /// </summary>
        public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            SendRead(keepAliveCommand[0].command);
        }

        /// <summary>
        /// Configures the K-line path without probing and forces the status to Kline, so Send and
        /// ReadMessage use K-line framing.
        /// </summary>
        public void ConfigureInterfaceForSimulation()
        {
            _microCAN2.KWP2000InitConfigure(0x01, 0x00, 115200);
            _protocolConfig.CurrentKWPFastStatus = KWPFastStatus.Kline;
        }

        /// <summary>
        /// Sends nothing and leaves the stored status as it is.
        /// </summary>
        public void Disconnect()
        {
        }

        /// <summary>
        /// Sequential exchanges; result index i holds the reply to request i.
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            var result = new List<byte[]>();
            foreach (var send in dataToSend)
            {
                result.Add(SendRead(send));                
            }            
            return result;
        }

        /// <summary>
        /// No pause is inserted between the write and the first read.
        /// </summary>
        public byte[] SendRead(byte[] dataToSend)
        {
            Send(dataToSend);
            return Read();
        }

        /// <summary>
        /// Polls ReadMessage until the first byte equals the request service byte plus 0x40, or the
        /// deadline passes. The deadline is 400 ticks after entry and negative replies can extend
        /// it. On timeout the last frame read is returned, which may be empty or a negative reply.
        /// </summary>
        public byte[] Read()
        {
            bool done = false;
            int maxResponseTime = 400;
            int startTime = ProtocolUtil.timeGetTime();
            int timeout = startTime + maxResponseTime;
            byte[] recData;
            do
            {                
                recData = ReadMessage();
                if (recData.Length > 0)
                {
                    if (recData[0] == (_lastSent[0] + 0x40))
                    {
                        return recData;
                    }
                    if (recData[0] == 0x7F)
                    {
                        // 0x78 (response pending): the deadline moves 15000 later and the
                        // interface timeout becomes 12000.
                        if (recData[2] == 0x78)
                        {
                            timeout = timeout + 15000;
                            _microCAN2.SetTimeouts(12000, 500);
                        }
                        else if (recData[2] == 0x21)
                        {
                            // 0x21: adds 700, waits 500 ms and resends _lastSent.
                            timeout = timeout + 700;
                            Thread.Sleep(500);
                            Send(_lastSent);
                        }
                        else if (recData[2] == 0x22)
                        {
                            // 0x22 and any unlisted code stop polling and return the negative
                            // reply.
                            done = true;
                        }
                        else if (recData[2] == 0x23)
                        {
                            // 0x23: adds 15000, waits 900 ms and resends.
                            timeout = timeout + 15000;
                            Thread.Sleep(900);
                            Send(_lastSent);
                        }
                        else
                        {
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
        /// With status None an empty array comes back, so Read just polls until its deadline.
        /// </summary>
        public byte[] ReadMessage()
        {      
            switch (_protocolConfig.CurrentKWPFastStatus)
            {
                case KWPFastStatus.Can:
                    return ReadCAN();

                case KWPFastStatus.Kline:
                    // ReadK rebuilds K-line frames into the long-header form before
                    // StringFunctions.RemoveResponseHeaderKwp2000 receives them.
                    return StringFunctions.RemoveResponseHeaderKwp2000(ReadK());

                case KWPFastStatus.BMWDS3:
                    return ReadBMWDS3();

                default:
                    break;
            }

            return new byte[0];
        }

        /// <summary>
        /// After RemoveCANWrapper, a frame has the address in byte 0 and the transport control byte
        /// in byte 1. Up to three reads of 100 each are tried. A control byte of 6 or less is a
        /// single frame with that many data bytes from byte 2, and 0x10 starts a segmented reply.
        /// Anything else, or fewer than two bytes, yields an empty array.
        /// </summary>
        private byte[] ReadCAN()
        {
            // Flow-control frames go to CAN id 0x600 plus ToolAddress, the same id SendCan sends
            // on.
            uint originAddress = 0x600;
            originAddress = originAddress + _protocolConfig.ToolAddress;

            byte[] recdata = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(100, out _));
            // Read CAN is really bad, a retry wont hurt;
            for (int i = 0; i < 2; i++)
            {
                if (recdata.Length != 0)
                {
                    break;
                }
                recdata = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(100, out _));
            }

            if (recdata.Length >= 2)
            {
                if (recdata[1] <= 6)
                {
                    var result = new byte[recdata[1]];
                    for (var i = 0; i < result.Length; i++)
                    {
                        result[i] = recdata[i + 2];
                    }
                    return result;
                } 
                
                if (recdata[1] == 0x10) //TP - first frame of a segmented message.
                {
                    // Byte 2 carries the total length and bytes 3 to 7 carry the first five data
                    // bytes.
                    var result = new byte[recdata[2]];
                    int position = 0;
                    for (var i = 3; i < 8; i++)
                    {
                        result[position] = recdata[i];
                        position++;
                    }
                    // We need to tell the car we want the other messages.
                    byte[] cleartosend = new byte[] { 0x00, 0x30, 0x00, 0x02 };
                    cleartosend[0] = _protocolConfig.MessageAddress;
                    _microCAN2.CANSend(originAddress, cleartosend, true);
                    
                    // Consecutive frames carry 6 bytes each. For a total of 20: (20-5)/6 = 2, and
                    // 15-12 = 3 > 0 gives 3 reads for the 15 remaining bytes.
                    int messagecount = (result.Length - 5) / 6;
                    if (result.Length - 5 - (messagecount * 6) > 0)
                    {
                        messagecount = messagecount + 1;
                    }

                    // Each consecutive frame adds the bytes from index 2 on. Copying stops once
                    // the buffer is full, so padding in the last frame is dropped. A short or
                    // empty read adds fewer bytes and leaves later positions zero.
                    for (var i = 0; i < messagecount; i++)
                    {
                        var messageparts = _microCAN2.RemoveCANWrapper(_microCAN2.ReadCANMessage(200, out _));
                        for (var j = 2; j < messageparts.Length; j++)
                        {
                            if (position == result.Length)
                            {
                                break;
                            }
                            result[position] = messageparts[j];
                            position++;
                        }
                    }
                    return result;
                }
                return new byte[0];
            }
            return new byte[0];
        }

        /// <summary>
        /// The first byte is the format byte. 0x80 means a separate length byte follows the
        /// extraCheck and source bytes; otherwise the length is format XOR 0x80, so 0x83 gives 3. A
        /// zero first byte is treated as no reply. The result is always rebuilt as 0x80,
        /// extraCheck, source, length, data, checksum, which is len + 5 bytes.
        /// </summary>
        private byte[] ReadK() //board does not return message length, need to read byte by byte.
        {
            int startTime = ProtocolUtil.timeGetTime();
            int maxTime = startTime + 1500;

            _microCAN2.SetTimeouts(250, 500); //Need to timeout quickly so we can move onto the next address.
            byte interfaceReadyByte = _microCAN2.ReadLabeledByte("interfaceReady");
            if (interfaceReadyByte == 0)
            {
                return new byte[0];
            }
            var msgLenByte = interfaceReadyByte;

            byte extraCheck = _microCAN2.ReadLabeledByte("extraCheckByte");
            byte src = _microCAN2.ReadLabeledByte("source");
            
            int len;
            if (msgLenByte == 0x80)
            {
                len = _microCAN2.ReadLabeledByte("length");
            }
            else
            {
                len = msgLenByte ^ 0x80;
            }

            var result = new byte[len + 5];
            result[0] = 0x80;
            result[1] = extraCheck;
            result[2] = src;
            result[3] = (byte)len; //len can be 64. byte is perfect, as its more than enough.

            _microCAN2.SetTimeouts(500, 500); //Wait for the rest of the message to come.
            // The payload times out as a whole: past 1500 ticks from entry, everything read so far
            // is dropped.
            for (var i = 0; i < len; i++)
            {
                result[i + 4] = _microCAN2.ReadByte();
                int currentTime = ProtocolUtil.timeGetTime();
                if (currentTime > maxTime)
                {
                    return new byte[0];
                }
            }

            //Just read the checksum and return it.
            result[result.GetUpperBound(0)] = _microCAN2.ReadLabeledByte("checksum");
            return result;
        }

        /// <summary>
        /// Three header bytes are read and dropped, then a length byte, the payload and a checksum
        /// byte that is read but not compared. ResetCommHeaders runs only after a complete frame. A
        /// zero length returns empty without further reads.
        /// </summary>
        private byte[] ReadBMWDS3()
        {
            _microCAN2.SetTimeouts(1000, 500);
            _microCAN2.ReadByte(); //key
            _microCAN2.ReadByte(); //src
            _microCAN2.ReadByte(); //target
            byte msgLen = _microCAN2.ReadByte();

            if (msgLen > 0)
            {
                var recdata = new byte[msgLen];
                for (var i = 0; i < recdata.Length; i++)
                {
                    recdata[i] = _microCAN2.ReadByte();
                }
                _microCAN2.ReadByte(); //checksum
                _microCAN2.ResetCommHeaders();
                return recdata;
            }

            return new byte[0];
        }

        /// <summary>
        /// Stores the request for Read and dispatches by status; with None nothing is written.
        /// K-line requests of up to 60 bytes use the short header and longer ones the long header.
        /// </summary>
        public void Send(byte[] dataToSend)
        {
            _lastSent = dataToSend;
            switch (_protocolConfig.CurrentKWPFastStatus)
            {
                case KWPFastStatus.None:
                    break;

                case KWPFastStatus.Can:
                    SendCan(dataToSend);
                    break;

                case KWPFastStatus.Kline:
                    if (dataToSend.Length <= 60)
                    {
                        SendKShort(dataToSend);
                    }
                    else
                    {
                        SendKLong(dataToSend);
                    }
                    break;

                case KWPFastStatus.BMWDS3:
                    SendBMWDS3(dataToSend);
                    break;
            }
        }
        
        /// <summary>
        /// Requests of up to 6 bytes go as one frame: address, length, data. Longer ones go as a
        /// first frame (0x10, total length, five data bytes) and then consecutive frames of six
        /// bytes each.
        /// </summary>
        private void SendCan(byte[] dataToSend)
        {
            _lastSent = dataToSend;
            uint originAddress = 0x600;
            originAddress = originAddress + _protocolConfig.ToolAddress;
            if (dataToSend.Length <= 6) //single message.
            {
                var result = new byte[dataToSend.Length + 2];
                result[0] = _protocolConfig.MessageAddress;
                result[1] = (byte) dataToSend.Length;
                for (var i = 0; i < dataToSend.Length; i++)
                {
                    result[i + 2] = dataToSend[i];
                }
                _microCAN2.CANSend(originAddress, result, true);
            }
            else
            {
                // A first frame of 5 bytes, then consecutive frames of 6: 12 bytes give 3 frames,
                // 20 bytes give 4.
                int messageCount = (dataToSend.Length - 5)/6;
                if (dataToSend.Length - 5 - messageCount*6 > 0)
                {
                    messageCount++;
                }
                messageCount++;

                int counter = 0;
                int dataSent = 0;
                for (var i = 0; i < messageCount; i++)
                {
                    if (counter == 0)
                    {
                        byte[] cantransfer = new byte[8];
                        cantransfer[0] = _protocolConfig.MessageAddress;
                        cantransfer[1] = 0x10;
                        cantransfer[2] = (byte) dataToSend.Length;
                        for (var j = 3; j < cantransfer.Length; j++)
                        {
                            cantransfer[j] = dataToSend[dataSent];
                            dataSent++;
                        }
                        _microCAN2.CANSend(originAddress, cantransfer, true);

                        counter++;
                        // An ECU flow-control frame (control byte 0x30) matches neither branch of
                        // ReadCAN, so this call consumes it and returns empty.
                        ReadCAN(); // we need to read the confirmation messages.
                    }
                    else
                    {
                        byte[] cantransfer = new byte[8];
                        // Unused tail bytes of the last consecutive frame stay 0xFF as padding.
                        for (int j = 0; j < 8; j++)
                        {
                            cantransfer[j] = 0xFF;
                        }
                        cantransfer[0] = _protocolConfig.MessageAddress;
                        // Sequence bytes run 0x21 to 0x2F, and then counter 16 is reset to 0, so
                        // the next frame is 0x20 and counting starts over.
                        if (counter == 16)
                        {
                            counter = 0;
                        }
                        cantransfer[1] = (byte) (0x20 + (counter));

                        // dataSent keeps counting past the end of the request; the check only
                        // stops copying, so the padding survives.
                        for (var j = 2; j < cantransfer.Length; j++)
                        {
                            if (dataSent < dataToSend.Length)
                            {
                                cantransfer[j] = dataToSend[dataSent];
                            }
                            dataSent++;
                        }
                        counter++;
                        _microCAN2.CANSend(originAddress, cantransfer, true);
                    }
                }
            }
        }

        private void SendBMWDS3(byte[] dataToSend)
        {
            _lastSent = dataToSend;
            byte[] result = ProtocolUtil.BMWDS3FormatMessage(dataToSend, _protocolConfig.ToolAddress, _protocolConfig.MessageAddress);
            _microCAN2.Write(result);
        }

        /// <summary>
        /// Long header: 0x80, MessageAddress, ToolAddress, an explicit length byte, data, and a
        /// checksum from ProtocolUtil.CalcChecksumKWP2000 in the last byte. n data bytes give n + 5
        /// bytes.
        /// </summary>
        private void SendKLong(byte[] dataToSend)
        {
            byte[] result = new byte[dataToSend.GetLength(0) + 5];

            result[0] = 0x80;
            result[1] = _protocolConfig.MessageAddress;
            result[2] = _protocolConfig.ToolAddress;
            // Convert.ToByte throws OverflowException when the request exceeds 255 bytes.
            result[3] = Convert.ToByte(dataToSend.Length);

            for (int i = 0; i <= dataToSend.GetUpperBound(0); i++)
            {
                result[i + 4] = dataToSend[i];
            }
            result[result.GetUpperBound(0)] = ProtocolUtil.CalcChecksumKWP2000(result);
            _microCAN2.Write(result);
        }

        /// <summary>
        /// The short header puts the length in the format byte. n data bytes give an array of n + 4
        /// and a first byte of (n + 4) + 0x7C = 0x80 + n, so 3 bytes give 0x83. No length byte
        /// follows the two address bytes.
        /// </summary>
        private void SendKShort(byte[] dataToSend)
        {
            int length = dataToSend.GetLength(0) + 4;

            var result = new byte[length];
            result[0] = Convert.ToByte(length + 0x7C);
            result[1] = _protocolConfig.MessageAddress;
            result[2] = _protocolConfig.ToolAddress;
            for (int i = 0; i <= dataToSend.GetUpperBound(0); i++)
            {
                result[i + 3] = dataToSend[i];
            }
            result[result.GetUpperBound(0)] = ProtocolUtil.CalcChecksumKWP2000(result);
            _microCAN2.Write(result);
        }
    }
}
