// A stand-in for the MicroCAN2 box (a device, not the real one): the K-line/CAN interface that
// DiagnoseFramework.MicroCAN2 drives over a serial port. It serves the far end of a serial link
// (e.g. a socat pseudo-terminal pair), answers the box commands as MicroCAN2 frames them, takes
// the link framing off each diagnostic request the protocol classes send, passes the request to
// the stand-in ECU and frames the reply the way those classes read it.
// Run: PELNE_STANDIN_ECU=unit.xml mono MicroCanBox.exe PORT   (README, "Stubs and stand-ins").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using StandInEcu;

namespace MicroCanBox
{
    /// <summary>
    /// The box on one serial port, in front of one unit. The ECU description's optional
    /// &lt;MicroCan product="…" serial="…" firmware="…" voltage="12.6" line="1"/&gt; section gives
    /// what the box reports and the K-line the unit sits on (any line when left out).
    /// </summary>
    public class Box
    {
        private enum Mode { Idle, Ds2, Ds3, Lite, Kwp, Can }

        private readonly Stream _input;
        private readonly Stream _output;
        private readonly Ecu _ecu;
        private readonly XElement _settings;
        private readonly List<byte> _received = new List<byte>();
        private readonly List<byte> _request = new List<byte>();
        private Mode _mode;
        private int _line;
        private int _address;
        private int _total;
        private int _sequence;
        private byte[] _pending;

        public Box(string port, Ecu ecu)
        {
            _input = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _output = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            _ecu = ecu;
            _settings = ecu.Description.Element("MicroCan") ?? new XElement("MicroCan");
        }

        public static int Main(string[] args)
        {
            Ecu ecu = Ecu.FromSetting();
            if (args.Length != 1 || ecu == null)
            {
                Console.Error.WriteLine("Usage: " + Ecu.Setting + "=unit.xml MicroCanBox PORT");
                return 2;
            }
            new Box(args[0], ecu).Run();
            return 0;
        }

        /// <summary>Serves K2CP frames (length, payload, XOR of both) until the link closes.</summary>
        public void Run()
        {
            try
            {
                int length;
                while ((length = _input.ReadByte()) >= 0)
                {
                    var frame = new byte[length + 1];
                    int check = length;
                    for (int i = 0; i < frame.Length; i++)
                    {
                        int value = _input.ReadByte();
                        if (value < 0)
                        {
                            return;
                        }
                        frame[i] = (byte)value;
                        check ^= value;
                    }
                    if (length > 0 && check == 0)
                    {
                        Handle(frame.Take(length).ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private void Handle(byte[] p)
        {
            switch (p[0])
            {
                case 0x01: // command mode: off the line
                    Open(Mode.Idle, 0, -1);
                    break;
                case 0x02:
                    Send(Text(p[0], Setting("product", "MicroCAN2")));
                    return;
                case 0x03:
                    Send(Text(p[0], Setting("serial", "00000001")));
                    return;
                case 0x04:
                    Send(Text(p[0], Setting("firmware", "1.0")));
                    return;
                case 0x05:
                    int millivolts = (int)(double.Parse(Setting("voltage", "12.6"), CultureInfo.InvariantCulture) * 1000);
                    Send(p[0], (byte)(millivolts >> 8), (byte)millivolts);
                    return;
                case 0x0F: // device open: frame type (2 DS2, 3 DS3), K line, L line, serial format, timing
                    Open(p[1] == 0x03 ? Mode.Ds3 : Mode.Ds2, p[2], -1);
                    break;
                case 0x11: // KWP line, no wake-up: line, inter-byte time, baud register
                    Open(Mode.Lite, p[1], -1);
                    break;
                case 0x12: // KWP line with 5-baud init: address, line, inter-byte time; key bytes follow
                    Open(Mode.Lite, p[2], p[1]);
                    Send(p[0]);
                    byte[] keyBytes = Ask(p[1], new byte[] { 0x81 }, "KWP2000Lite");
                    if (keyBytes != null)
                    {
                        Line(Sum(new[] { (byte)(keyBytes.Length - 1) }.Concat(keyBytes.Skip(1))));
                    }
                    return;
                case 0x13: // KWP line with fast init at an address; a second reply carries the unit's answer
                    Open(Mode.Lite, 0, p[1]);
                    Send(p[0]);
                    Send(new[] { p[0] }.Concat(Ask(p[1], new byte[] { 0x81 }, "KWP2000Lite") ?? new byte[0]).ToArray());
                    return;
                case 0x14: // KWP2000 line with address headers: line, init type, baud register
                    Open(Mode.Kwp, p[1], -1);
                    break;
                case 0x16: // reset comm headers: start a new frame
                    _received.Clear();
                    break;
                case 0x18: // CAN open: address, filter
                    Open(Mode.Can, 0, -1);
                    break;
                case 0x10: // bytes for the line: inter-byte time, bytes
                    if (_mode != Mode.Idle && _mode != Mode.Can)
                    {
                        _received.AddRange(p.Skip(2));
                        ServeLine();
                    }
                    return;
                case 0x19: // CAN frame: id format, id, data
                    if (_mode == Mode.Can && p.Length > 7)
                    {
                        ServeCan(p[2] << 24 | p[3] << 16 | p[4] << 8 | p[5], p.Skip(6).ToArray());
                    }
                    return;
                default:
                    return;
            }
            Send(p[0]);
        }

        private string Setting(string name, string fallback)
        {
            return (string)_settings.Attribute(name) ?? fallback;
        }

        private static byte[] Text(byte command, string text)
        {
            return new[] { command }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        }

        private void Open(Mode mode, int line, int address)
        {
            _mode = mode;
            _line = line;
            _address = address;
            _received.Clear();
            _request.Clear();
            _pending = null;
        }

        /// <summary>The unit's link for one of these protocols at this address or CAN id (any address when negative).</summary>
        private Ecu.Link Link(int address, params string[] protocols)
        {
            string line = Setting("line", null);
            if (line != null && _line != 0 && int.Parse(line) != _line)
            {
                return null;
            }
            return protocols.Select(protocol => address < 0
                    ? _ecu.Links.FirstOrDefault(l => l.Protocols.Contains(protocol, StringComparer.OrdinalIgnoreCase))
                    : _ecu.FindLink(protocol, address))
                .FirstOrDefault(l => l != null);
        }

        /// <summary>The unit's reply, or null when it is not on the line there or stays silent.</summary>
        private byte[] Ask(int address, IEnumerable<byte> request, params string[] protocols)
        {
            return Link(address, protocols) != null ? _ecu.Request(request.ToArray()) : null;
        }

        /// <summary>Answers each whole frame gathered from the line.</summary>
        private void ServeLine()
        {
            while (_received.Count > 0)
            {
                int size = FrameSize();
                if (size < 0 || _received.Count < size)
                {
                    return;
                }
                byte[] frame = _received.Take(size).ToArray();
                _received.RemoveRange(0, size);
                Answer(frame);
            }
        }

        private int FrameSize()
        {
            List<byte> r = _received;
            switch (_mode)
            {
                case Mode.Ds2:
                    return r.Count < 2 ? -1 : Math.Max((int)r[1], 3);
                case Mode.Ds3:
                    return r.Count < 4 ? -1 : r[3] + 5;
                case Mode.Lite:
                    return Math.Max((int)r[0], 2);
                default:
                    return (r[0] & 0x3F) > 0 ? (r[0] & 0x3F) + 4 : r.Count < 4 ? -1 : r[3] + 5;
            }
        }

        private void Answer(byte[] frame)
        {
            byte[] reply;
            switch (_mode)
            {
                case Mode.Ds2: // address, length of the whole frame, data, XOR
                    reply = Ask(frame[0], frame.Skip(2).Take(frame.Length - 3), "DS1", "DS2");
                    if (reply != null)
                    {
                        Line(Xor(new[] { frame[0], (byte)(reply.Length + 3) }.Concat(reply)));
                    }
                    break;
                case Mode.Ds3: // B8, unit, tester, data length, data, XOR
                    reply = Ask(frame[1], frame.Skip(4).Take(frame[3]), "DS3", "KWPFast");
                    if (reply != null)
                    {
                        Line(Xor(new byte[] { 0xB8, frame[2], frame[1], (byte)reply.Length }.Concat(reply)));
                    }
                    break;
                case Mode.Lite: // length with itself and the sum, data, sum; back: data length, data, sum
                    reply = Ask(_address, frame.Skip(1).Take(frame.Length - 2), "KWP2000Lite");
                    if (reply != null)
                    {
                        Line(Sum(new[] { (byte)reply.Length }.Concat(reply)));
                    }
                    break;
                default: // 80 + length (or 80 and a length byte after the addresses), unit, tester, data, sum
                    int header = (frame[0] & 0x3F) > 0 ? 3 : 4;
                    reply = Ask(frame[1], frame.Skip(header).Take(frame.Length - header - 1), "KWP2000", "KWPFast", "TP16", "TP12");
                    if (reply != null)
                    {
                        Line(Sum((reply.Length < 64 ? new[] { (byte)(0x80 | reply.Length), frame[2], frame[1] }
                            : new byte[] { 0x80, frame[2], frame[1], (byte)reply.Length }).Concat(reply)));
                    }
                    break;
            }
        }

        private void ServeCan(int id, byte[] data)
        {
            Ecu.Link link = Link(id, "TP16", "TP12");
            if (link != null)
            {
                ServeTp(link, data);
                return;
            }
            link = Link(id, "KWPFast");
            if (link != null && data.Length > 1 && link.ResponseId == 0x600 + data[0])
            {
                ServeDCan(link, (byte)(id - 0x600), data);
            }
        }

        /// <summary>
        /// ISO-TP with the unit's address in byte 0 (BMW D-CAN): requests on 0x600 + tester, replies
        /// on 0x600 + unit with the tester's address in byte 0.
        /// </summary>
        private void ServeDCan(Ecu.Link link, byte tester, byte[] data)
        {
            byte pci = data[1];
            switch (pci >> 4)
            {
                case 0:
                    ReplyDCan(link, tester, data.Skip(2).Take(pci).ToArray());
                    break;
                case 1:
                    _total = (pci & 0x0F) << 8 | data[2];
                    _request.Clear();
                    _request.AddRange(data.Skip(3));
                    Can(link.ResponseId, new byte[] { tester, 0x30, 0x00, 0x00 });
                    break;
                case 2:
                    _request.AddRange(data.Skip(2));
                    if (_request.Count >= _total)
                    {
                        ReplyDCan(link, tester, _request.Take(_total).ToArray());
                    }
                    break;
                case 3:
                    for (int i = 0; _pending != null && i * 6 < _pending.Length; i++)
                    {
                        Can(link.ResponseId, Pad(new[] { tester, (byte)(0x20 | (i + 1) & 0x0F) }.Concat(_pending.Skip(i * 6).Take(6))));
                    }
                    _pending = null;
                    break;
            }
        }

        private void ReplyDCan(Ecu.Link link, byte tester, byte[] request)
        {
            _request.Clear();
            byte[] reply = _ecu.Request(request);
            if (reply == null)
            {
                return;
            }
            if (reply.Length <= 6)
            {
                Can(link.ResponseId, Pad(new[] { tester, (byte)reply.Length }.Concat(reply)));
                return;
            }
            Can(link.ResponseId, new[] { tester, (byte)(0x10 | reply.Length >> 8), (byte)reply.Length }.Concat(reply.Take(5)));
            _pending = reply.Skip(5).ToArray();
        }

        /// <summary>
        /// VW's transport protocol on the link's request and response ids: a message is its 2-byte
        /// length and data in frames of 7 behind an op/sequence byte (2 more follow, 3 last; 0 and 1
        /// the same asking for an acknowledgement B0 + next sequence); A8 closes the channel.
        /// </summary>
        private void ServeTp(Ecu.Link link, byte[] data)
        {
            int op = data[0] >> 4;
            if (op > 3)
            {
                if (data[0] == 0xA8)
                {
                    _request.Clear();
                }
                return;
            }
            _request.AddRange(data.Skip(1));
            if (op < 2)
            {
                Can(link.ResponseId, new[] { (byte)(0xB0 | (data[0] + 1) & 0x0F) });
            }
            if (op % 2 == 0)
            {
                return;
            }
            byte[] message = _request.ToArray();
            _request.Clear();
            byte[] reply = _ecu.Request(message.Skip(2).Take(message[0] << 8 | message[1]).ToArray());
            if (reply == null)
            {
                return;
            }
            byte[] answer = new[] { (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray();
            for (int offset = 0; offset < answer.Length; offset += 7)
            {
                Can(link.ResponseId, new[] { (byte)((offset + 7 >= answer.Length ? 0x10 : 0x20) | _sequence) }.Concat(answer.Skip(offset).Take(7)));
                _sequence = (_sequence + 1) & 0x0F;
            }
        }

        private static IEnumerable<byte> Pad(IEnumerable<byte> data)
        {
            return data.Concat(Enumerable.Repeat((byte)0xFF, 8)).Take(8);
        }

        private static IEnumerable<byte> Xor(IEnumerable<byte> data)
        {
            byte[] bytes = data.ToArray();
            return bytes.Concat(new[] { bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b)) });
        }

        private static IEnumerable<byte> Sum(IEnumerable<byte> data)
        {
            byte[] bytes = data.ToArray();
            return bytes.Concat(new[] { (byte)bytes.Sum(b => b) });
        }

        private void Can(int id, IEnumerable<byte> data)
        {
            Send(new byte[] { 0x19, 1, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id }.Concat(data).ToArray());
        }

        private void Line(IEnumerable<byte> bytes)
        {
            byte[] all = bytes.ToArray();
            for (int offset = 0; offset < all.Length; offset += 254)
            {
                Send(new byte[] { 0x10 }.Concat(all.Skip(offset).Take(254)).ToArray());
            }
        }

        private void Send(params byte[] payload)
        {
            byte[] frame = Xor(new[] { (byte)payload.Length }.Concat(payload)).ToArray();
            _output.Write(frame, 0, frame.Length);
            _output.Flush();
        }
    }
}
