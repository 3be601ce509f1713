using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using DiagnoseFramework.Diag;
using DiagnoseFramework.KLineCanProtocols;
using NLog;

namespace DiagnoseFramework
{
    /// <summary>
    /// The MicroCAN2 box (the "K2CP" cable): a K-line and CAN interface on a serial port, named by
    /// the PELNE_MICROCAN_PORT setting (COM3, /dev/ttyUSB0, or one end of a socat pseudo-terminal
    /// pair whose other end the stand-in box serves).
    /// Every message either way is a K2CP frame: length, payload, XOR of both. The payload starts
    /// with a command: 01 command mode, 02 name, 03 serial, 04 firmware, 05 supply millivolts,
    /// 0F device open, 11/12/13 KWP line open without, with 5-baud and with fast init, 14 KWP2000
    /// line open, 16 reset comm headers, 18 CAN open, 10 line bytes (to the box: 10, inter-byte
    /// ms, bytes), 19 CAN frame (19, 1 for an 11-bit id, id as 4 bytes, data). The box answers
    /// every command except 10 and 19 with a frame that starts with the same command byte; line
    /// bytes and CAN frames come back as 10 and 19 frames.
    /// </summary>
    public class MicroCAN2 : IVehicleConnector
    {
        /// <summary>Environment variable holding the serial port of the box.</summary>
        public const string Setting = "PELNE_MICROCAN_PORT";

        private const byte CommandModeCommand = 0x01, NameCommand = 0x02, SerialCommand = 0x03,
            FirmwareCommand = 0x04, VoltageCommand = 0x05, LineData = 0x10, KwpOpenCommand = 0x14,
            ResetHeadersCommand = 0x16, CanOpenCommand = 0x18, CanFrame = 0x19;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly BlockingCollection<byte> _line = new BlockingCollection<byte>();
        private readonly BlockingCollection<byte[]> _can = new BlockingCollection<byte[]>();
        private readonly BlockingCollection<byte[]> _replies = new BlockingCollection<byte[]>();
        private Stream _input;
        private Stream _output;
        private int _readTimeout = 500;
        private IProtocol _currentProtocol;

        /// <summary>
        /// Opens the port the setting names, once, and asks the box its name; "" when there is no
        /// setting, no port or no box answering.
        /// </summary>
        public string IsDevicePresent()
        {
            if (_output == null && !Open())
            {
                return "";
            }
            string name = Text(NameCommand);
            if (name.Length == 0)
            {
                _input.Close();
                _output.Close();
                _output = null;
            }
            return name;
        }

        private bool Open()
        {
            string port = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(port))
            {
                return false;
            }
            try
            {
                try
                {
                    var serialPort = new SerialPort(port, 115200);
                    serialPort.Open();
                    _input = _output = serialPort.BaseStream;
                }
                catch (IOException)
                {
                    // Mono sets the modem lines on open, which a pseudo-terminal refuses; its
                    // device file carries the bytes all the same.
                    _input = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    _output = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                }
            }
            catch (Exception e)
            {
                Log.Info("No MicroCAN2 at " + port + ": " + e.Message);
                return false;
            }
            Stream input = _input;
            new Thread(() => Receive(input)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Sorts the box's frames into line bytes, CAN frames and command replies.</summary>
        private void Receive(Stream input)
        {
            try
            {
                int length;
                while ((length = input.ReadByte()) >= 0)
                {
                    var frame = new byte[length + 1];
                    byte check = (byte)length;
                    for (int i = 0; i < frame.Length; i++)
                    {
                        int value = input.ReadByte();
                        if (value < 0)
                        {
                            return;
                        }
                        frame[i] = (byte)value;
                        check ^= frame[i];
                    }
                    if (length == 0 || check != 0)
                    {
                        Log.Warn("Bad frame from the box: " + StringFunctions.ConvertBytesToHexString(frame));
                        continue;
                    }
                    byte[] payload = frame.Take(length).ToArray();
                    if (payload[0] == LineData)
                    {
                        foreach (byte value in payload.Skip(1))
                        {
                            _line.Add(value);
                        }
                    }
                    else
                    {
                        (payload[0] == CanFrame ? _can : _replies).Add(payload);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private byte[] Command(params byte[] message)
        {
            byte[] reply;
            while (_replies.TryTake(out reply))
            {
            }
            SendMessageK2CP(message);
            while (_replies.TryTake(out reply, _readTimeout))
            {
                if (reply[0] == message[0])
                {
                    return reply;
                }
            }
            return new byte[0];
        }

        private string Text(byte command)
        {
            byte[] reply = Command(command);
            return reply.Length > 1 ? Encoding.ASCII.GetString(reply, 1, reply.Length - 1) : "";
        }

        public void SendMessageK2CP(byte[] message)
        {
            if (_output == null)
            {
                return;
            }
            var frame = new byte[message.Length + 2];
            frame[0] = (byte)message.Length;
            message.CopyTo(frame, 1);
            frame[frame.Length - 1] = ProtocolUtil.CalcBMWXORChecksum(frame);
            _output.Write(frame, 0, frame.Length);
            _output.Flush();
        }

        /// <summary>The next command reply from the box; empty after the read timeout.</summary>
        public byte[] ReadMessageK2CP()
        {
            byte[] reply;
            return _replies.TryTake(out reply, _readTimeout) ? reply : new byte[0];
        }

        /// <summary>Sends a command and reads away the box's acknowledgement.</summary>
        public void SendReadK2CP(byte[] message)
        {
            SendMessageK2CP(message);
            ReadMessageK2CP();
        }

        /// <summary>Waits up to this many seconds for the box to confirm the device open.</summary>
        public void DeviceOpenTimeout(int seconds)
        {
            byte[] reply;
            _replies.TryTake(out reply, seconds * 1000);
        }

        /// <summary>Takes the box off the line; bytes still queued from the line are dropped.</summary>
        public void CommandMode()
        {
            Command(CommandModeCommand);
            PurgeRX();
        }

        /// <summary>Read timeout for the box's bytes and replies; write timeout for the port.</summary>
        public void SetTimeouts(int readTimeout, int writeTimeout)
        {
            _readTimeout = readTimeout;
            if (_output != null && _output.CanTimeout)
            {
                _output.WriteTimeout = writeTimeout;
            }
        }

        /// <summary>The box's inter-byte gap in ticks of its 16 MHz / 1024 timer (64 µs).</summary>
        public void InterByteCalc(int interByteTime, out byte low, out byte high)
        {
            int ticks = interByteTime * 16000 / 1024;
            low = (byte)ticks;
            high = (byte)(ticks >> 8);
        }

        /// <summary>The box's UART baud register for a line speed (16 MHz, double speed).</summary>
        public void KWPBaudToUBRR(uint baudRate, out byte low, out byte high)
        {
            uint ubrr = (uint)Math.Round(2000000.0 / baudRate) - 1;
            low = (byte)ubrr;
            high = (byte)(ubrr >> 8);
        }

        /// <summary>Opens the K-line for KWP2000 frames; init type 0 none, 1 fast, 2 5-baud.</summary>
        public void KWP2000InitConfigure(byte kLine, byte initType, int baudRate)
        {
            byte low, high;
            KWPBaudToUBRR((uint)baudRate, out low, out high);
            Command(KwpOpenCommand, kLine, initType, high, low);
        }

        /// <summary>Has the box start a new frame on the line, with this header layout.</summary>
        public void ResetCommHeaders(byte frameType)
        {
            SendMessageK2CP(new[] { ResetHeadersCommand, frameType });
        }

        public void ResetCommHeaders()
        {
            SendMessageK2CP(new[] { ResetHeadersCommand });
        }

        public void Write(byte[] data)
        {
            Write(data, 0);
        }

        /// <summary>Bytes for the line; the box paces them with this gap in milliseconds.</summary>
        public void Write(byte[] data, int interByteTime)
        {
            for (int offset = 0; offset < data.Length; offset += 250)
            {
                SendMessageK2CP(new[] { LineData, (byte)interByteTime }.Concat(data.Skip(offset).Take(250)).ToArray());
            }
        }

        /// <summary>The next byte from the line; 0 after the read timeout.</summary>
        public byte ReadByte()
        {
            byte value;
            return _line.TryTake(out value, _readTimeout) ? value : (byte)0;
        }

        public byte ReadLabeledByte(string label)
        {
            byte value = ReadByte();
            Log.Trace(label + ": " + value.ToString("X2"));
            return value;
        }

        public void LogEvent(string message)
        {
            Log.Debug(message);
        }

        /// <summary>Opens the CAN bus (500 kbit/s); with filter only replies from 0x600 + address pass.</summary>
        public void DCANInit(byte address, bool filter)
        {
            Command(CanOpenCommand, address, (byte)(filter ? 1 : 0));
        }

        public void CANSend(uint canId, byte[] data, bool standardId)
        {
            SendMessageK2CP(new byte[] { CanFrame, (byte)(standardId ? 1 : 0), (byte)(canId >> 24), (byte)(canId >> 16), (byte)(canId >> 8), (byte)canId }
                .Concat(data).ToArray());
        }

        /// <summary>The next CAN frame as the box wraps it (19, id format, id, data); empty on timeout.</summary>
        public byte[] ReadCANMessage(int timeout, out bool timedOut)
        {
            byte[] message;
            timedOut = !_can.TryTake(out message, timeout);
            return timedOut ? new byte[0] : message;
        }

        public byte[] RemoveCANWrapper(byte[] message)
        {
            return message.Skip(6).ToArray();
        }

        /// <summary>The box has no bootloader mode that the code knows of.</summary>
        public bool IsInBootloader()
        {
            return false;
        }

        /// <summary>The code holds no validity rule for this cable, so validity is never granted.</summary>
        public bool IsValid()
        {
            return false;
        }

        public string ReportFirmwareVersion()
        {
            return Text(FirmwareCommand);
        }

        public string ReportSerialNumber()
        {
            return Text(SerialCommand);
        }

        /// <summary>As with the VCI cable, the supply counts as on above 10 V.</summary>
        public bool ReportExternalPowerStatus()
        {
            return CurrentVoltage() > 10;
        }

        public double CurrentVoltage()
        {
            byte[] reply = Command(VoltageCommand);
            return reply.Length == 3 ? (reply[1] << 8 | reply[2]) / 1000.0 : 0;
        }

        /// <summary>
        /// Picks the protocol class for ProtocolConfig.Protocol, as Vci does with VCIProtocol; a
        /// protocol without one here leaves Initialize false.
        /// </summary>
        public void SetProtocolConfig(ProtocolConfig protocolConfig)
        {
            switch (protocolConfig.Protocol)
            {
                case "DS1":
                    _currentProtocol = new DS1(protocolConfig, this);
                    break;
                case "DS2":
                case "BmwDs2":
                    _currentProtocol = new DS2(protocolConfig, this);
                    break;
                case "KWP-2000Lite":
                case "KWP2000LITE":
                case "KWP2000Lite":
                    _currentProtocol = new KWP2000Lite(protocolConfig, this);
                    break;
                case "KWP-FAST":
                case "KWP-Fast":
                case "KWPFast":
                case "KWPFAST":
                    _currentProtocol = new KWPFast(protocolConfig, this);
                    break;
                case "TP16":
                case "TP12":
                    _currentProtocol = new TP16(protocolConfig, this);
                    break;
                case "KWP-2000":
                case "KWP2000":
                case "Kwp2000":
                case "Iso14230":
                    _currentProtocol = new KWP2000(protocolConfig, this);
                    break;
                default:
                    _currentProtocol = null;
                    break;
            }
        }

        public bool Initialize(CommandContainer[] initialCommand)
        {
            return _currentProtocol != null && _currentProtocol.Initialize(initialCommand);
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            return _currentProtocol == null ? new byte[0] : _currentProtocol.SendRead(dataToSend);
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return _currentProtocol == null ? new List<byte[]>() : _currentProtocol.SendRead(dataToSend);
        }

        public byte[] Read()
        {
            return _currentProtocol == null ? new byte[0] : _currentProtocol.Read();
        }

        public void Send(byte[] dataToSend)
        {
            if (_currentProtocol != null)
            {
                _currentProtocol.Send(dataToSend);
            }
        }

        /// <summary>Drops the line bytes and CAN frames received so far.</summary>
        public void PurgeRX()
        {
            byte value;
            byte[] frame;
            while (_line.TryTake(out value))
            {
            }
            while (_can.TryTake(out frame))
            {
            }
        }

        public void Disconnect()
        {
            if (_currentProtocol != null)
            {
                _currentProtocol.Disconnect();
            }
            CommandMode();
        }

        /// <summary>As with the VCI cable, no D-CAN module search: none found.</summary>
        public ControlModuleID[] DiscoverModulesBMWDCAN()
        {
            return new ControlModuleID[0];
        }
    }
}
