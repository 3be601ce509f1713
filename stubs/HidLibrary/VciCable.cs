// A stand-in for the VCI cable (a device, not the real one). It answers the VCI message protocol as
// VciNet frames it and hands diagnostic requests to the stand-in ECU (StandInEcu.Ecu) when the
// configured protocol and address reach it. Its settings come from the <Vci> section of the ECU
// description: <Vci serial="…-…-…-…" product="PT" hardware="02" enabled="01" firmware="2.10"
// bootloaderVersion="01 02" voltage="12.6" />. Its signature area holds no signature and takes no writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using StandInEcu;

namespace HidLibrary
{
    public class VciCable
    {
        public const int VendorId = 0x1FC9;
        private const int SignatureStart = 127, SignatureEnd = 255;
        private static readonly ConditionalWeakTable<Ecu, VciCable> _cables = new ConditionalWeakTable<Ecu, VciCable>();

        // Protocol codes of the configuration message and the protocol names each stands for.
        private static readonly Dictionary<int, string> _protocols = new Dictionary<int, string>
        {
            { 0x00, "DS1" }, { 0x01, "DCAN" }, { 0x02, "UDS UDS2" }, { 0x03, "TP16 TP12" }, { 0x04, "TP20" },
            { 0x06, "KWP2000 KWP-2000" }, { 0x07, "KWP2000Lite" }, { 0x08, "KWPFast" }, { 0x09, "DS2" },
            { 0x0A, "KWP1281" }, { 0x0B, "DS3" }, { 0x10, "BMWFind" }, { 0x11, "BMWUDS" }, { 0x13, "ISOCAN ISO" }
        };
        private static readonly int[] _canProtocols = { 0x01, 0x02, 0x03, 0x04, 0x10, 0x11, 0x13 };

        /// <summary>The cable attached with this unit (one per unit, so its memory lasts across reconnects).</summary>
        public static VciCable For(Ecu ecu)
        {
            return _cables.GetValue(ecu, e => new VciCable(e));
        }

        private readonly Ecu _ecu;
        private readonly byte[] _serial = new byte[16];
        private readonly string _firmware;
        private readonly byte[] _bootloaderVersion;
        private readonly double _voltage;
        private readonly Queue<byte[]> _reports = new Queue<byte[]>();
        private List<byte> _incoming;
        private byte[] _more = new byte[0];
        private Ecu.Link _link;
        private byte[] _ecuReply;

        /// <summary>Settings memory: 0 bootloader flag, 1-2 product code, 3 hardware, 4 enable, 10-31 VINs, 127-254 signature.</summary>
        public byte[] Settings { get; private set; }
        /// <summary>Program memory written in bootloader mode (WRITE_FLASH, 4-byte address + data).</summary>
        public byte[] Flash { get; private set; }
        public bool Bootloader { get; private set; }
        public int ProductId
        {
            get { return Bootloader ? 0x8082 : 0x8084; }
        }

        private VciCable(Ecu ecu)
        {
            _ecu = ecu;
            XElement vci = ecu.Description.Element("Vci");
            string[] words = ((string)vci.Attribute("serial") ?? "0-0-0-0").Split('-');
            for (int a = 0; a < 4; a++)
            {
                BitConverter.GetBytes(Convert.ToUInt32(words[a], 16)).CopyTo(_serial, a * 4);
            }
            Settings = new byte[256];
            Encoding.ASCII.GetBytes((string)vci.Attribute("product") ?? "").Take(2).ToArray().CopyTo(Settings, 1);
            Settings[3] = Ecu.Bytes((string)vci.Attribute("hardware") ?? "00")[0];
            Settings[4] = Ecu.Bytes((string)vci.Attribute("enabled") ?? "01")[0];
            _firmware = (string)vci.Attribute("firmware") ?? "";
            _bootloaderVersion = Ecu.Bytes((string)vci.Attribute("bootloaderVersion"));
            _voltage = double.Parse((string)vci.Attribute("voltage") ?? "0", CultureInfo.InvariantCulture);
            Flash = Enumerable.Repeat((byte)0xFF, 0x40000).ToArray();
        }

        /// <summary>
        /// Takes one output report (report id first). A message is [length, command, data…], the
        /// length counting itself and the command; longer messages go on in further reports.
        /// </summary>
        internal bool Write(byte[] report)
        {
            lock (this)
            {
                if (_incoming == null)
                {
                    if (report.Length < 3)
                    {
                        return false;
                    }
                    _incoming = new List<byte>();
                }
                int expected = _incoming.Count > 0 ? _incoming[0] : report[1];
                _incoming.AddRange(report.Skip(1).Take(expected - _incoming.Count));
                if (_incoming.Count >= expected)
                {
                    byte[] message = _incoming.ToArray();
                    _incoming = null;
                    Handle(message[1], message.Skip(2).ToArray());
                }
                return true;
            }
        }

        /// <summary>The next input report, or null when there is none.</summary>
        internal byte[] Read()
        {
            lock (this)
            {
                return _reports.Count > 0 ? _reports.Dequeue() : null;
            }
        }

        private void Handle(byte command, byte[] data)
        {
            if (command == 0xFE)
            {
                // NEXT_FRAME: the next part of a long reply, as [id, count, command, up to 62 bytes].
                byte[] part = _more.Take(62).ToArray();
                _more = _more.Skip(62).ToArray();
                var report = new byte[65];
                report[1] = (byte)part.Length;
                report[2] = command;
                part.CopyTo(report, 3);
                _reports.Enqueue(report);
                return;
            }
            _reports.Clear();
            _more = new byte[0];
            if (Bootloader && command >= 0x81 && command <= 0x84)
            {
                Reply(command, new byte[0]);
                return;
            }
            switch (command)
            {
                case 0x01: // RESET: restarts in the mode settings byte 0 asks for; no reply
                    Bootloader = Settings[0] == 1;
                    _link = null;
                    return;
                case 0x02: // FIRMWARE_VER
                    Reply(command, Encoding.ASCII.GetBytes(_firmware));
                    return;
                case 0x03: // SERIAL_NUM
                    Reply(command, _serial);
                    return;
                case 0x05: // WRITE_FLASH, bootloader only: 0 = written, 1 = refused
                    if (Bootloader)
                    {
                        Array.Copy(data, 4, Flash, BitConverter.ToInt32(data, 0), data.Length - 4);
                    }
                    Reply(command, new[] { (byte)(Bootloader ? 0 : 1) });
                    return;
                case 0x06: // READ_EEPROM: 4-byte address, length
                    Reply(command, Settings.Skip(BitConverter.ToInt32(data, 0)).Take(data[4]).ToArray());
                    return;
                case 0x07: // WRITE_EEPROM: 4-byte address, data
                    int address = BitConverter.ToInt32(data, 0);
                    for (int a = 4; a < data.Length && address + a - 4 < Settings.Length; a++)
                    {
                        if (address + a - 4 < SignatureStart || address + a - 4 >= SignatureEnd)
                        {
                            Settings[address + a - 4] = data[a];
                        }
                    }
                    Reply(command, new byte[] { 0 });
                    return;
                case 0x08: // BOOTLOADER_VER
                    Reply(command, _bootloaderVersion);
                    return;
                case 0x0A: // ADC: supply voltage as a big-endian raw value, 0.00474 V a step
                    ushort raw = (ushort)Math.Round(_voltage / 0.00474);
                    Reply(command, new[] { (byte)(raw >> 8), (byte)raw });
                    return;
                case 0x0B: // TEST_KLINE: 0 = bus seen on that line, as when the unit has a K-line link
                    byte seen = (byte)(_ecu.Links.Any(l => l.Address >= 0) ? 0 : 1);
                    Reply(command, new[] { seen, seen });
                    return;
                case 0x12: // GET_MODE: the mode (1 = bootloader) in the command byte and the payload
                    byte mode = (byte)(Bootloader ? 1 : 0);
                    Reply(mode, new[] { mode });
                    return;
                case 0x81: // CONFIG_PROTOCOL: find the unit, then send it the initial command
                    int protocol = data[0];
                    int at = _canProtocols.Contains(protocol) ? BitConverter.ToUInt16(data, 1) : data[9];
                    string names;
                    _link = _protocols.TryGetValue(protocol, out names)
                        ? names.Split(' ').Select(n => _ecu.FindLink(n, at)).FirstOrDefault(l => l != null)
                        : null;
                    Reply(command, Diagnose(data.Skip(20).Take(data[19]).ToArray()));
                    return;
                case 0x82: // PROTOCOL_SEND_READ
                    Reply(command, Diagnose(data));
                    return;
                case 0x83: // PROTOCOL_SEND: the reply waits for PROTOCOL_READ
                    _ecuReply = Diagnose(data);
                    Reply(command, new byte[0]);
                    return;
                case 0x84: // PROTOCOL_READ
                    Reply(command, _ecuReply ?? new byte[0]);
                    _ecuReply = null;
                    return;
                case 0x7F: // DISCONNECT
                    _link = null;
                    Reply(command, new byte[0]);
                    return;
                default:
                    Reply(command, new byte[0]);
                    return;
            }
        }

        private byte[] Diagnose(byte[] request)
        {
            return (_link != null && request.Length > 0 ? _ecu.Request(request) : null) ?? new byte[0];
        }

        // A reply is [id, length, command, payload…]; past 62 payload bytes the rest waits for NEXT_FRAME.
        private void Reply(byte command, byte[] payload)
        {
            var report = new byte[65];
            report[1] = (byte)(payload.Length + 2);
            report[2] = command;
            Array.Copy(payload, 0, report, 3, Math.Min(62, payload.Length));
            _reports.Enqueue(report);
            _more = payload.Skip(62).ToArray();
        }
    }
}
