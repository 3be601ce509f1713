// A stand-in for a vehicle control unit (a device, not the real one). It loads an ECU description
// file (README, "Stubs and stand-ins") and answers diagnostic requests at the service level, from
// that file and the requests alone. The stand-in cables pass it the requests they carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StandInEcu
{
    /// <summary>
    /// One control unit: its links, identification records, memory image, security levels and
    /// session state. <see cref="Request"/> takes a request without link framing (e.g. 1A 9B) and
    /// returns the reply (5A 9B …, or 7F sid nrc), or null when the unit stays silent.
    /// </summary>
    public class Ecu
    {
        /// <summary>Environment variable holding the path of the ECU description file.</summary>
        public const string Setting = "PELNE_STANDIN_ECU";

        private static readonly Dictionary<string, Ecu> _loaded = new Dictionary<string, Ecu>();

        /// <summary>
        /// The unit the setting names, one per description file and process, so its state lasts
        /// across cable reconnects; null when the setting is empty.
        /// </summary>
        public static Ecu FromSetting()
        {
            string path = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            lock (_loaded)
            {
                Ecu ecu;
                return _loaded.TryGetValue(Path.GetFullPath(path), out ecu) ? ecu : Load(path);
            }
        }

        /// <summary>Loads the description afresh; later <see cref="FromSetting"/> calls get this unit.</summary>
        public static Ecu Load(string path)
        {
            var ecu = new Ecu(Path.GetFullPath(path));
            lock (_loaded)
            {
                _loaded[ecu.DescriptionPath] = ecu;
            }
            return ecu;
        }

        public class Link
        {
            public string[] Protocols;
            public int Address = -1;
            public int RequestId = -1;
            public int ResponseId = -1;
        }

        public string DescriptionPath { get; private set; }
        /// <summary>The whole description; a cable stand-in reads its own section from it.</summary>
        public XElement Description { get; private set; }
        public List<Link> Links { get; private set; }
        /// <summary>The live memory image, starting at <see cref="MemoryBase"/>.</summary>
        public byte[] Memory { get; private set; }
        public long MemoryBase { get; private set; }
        public byte Session { get; private set; }

        private readonly bool _uds;
        private readonly byte[] _keyBytes;
        private readonly byte[] _sessions;
        private readonly byte[] _accepted;
        private readonly Dictionary<string, byte[]> _records = new Dictionary<string, byte[]>();
        private readonly Dictionary<byte, byte[][]> _security = new Dictionary<byte, byte[][]>();
        private readonly List<byte> _protected = new List<byte>();
        private readonly Dictionary<string, XElement> _routines = new Dictionary<string, XElement>();
        private readonly byte _fill;
        private readonly int _block;
        private readonly string _savePath;

        private byte _seedLevel;
        private bool _unlocked;
        private bool _upload;
        private bool _transferring;
        private long _offset, _left;
        private byte _sequence;

        public Ecu(string path)
        {
            DescriptionPath = path;
            Description = XElement.Load(path);
            string dir = Path.GetDirectoryName(path);
            XElement root = Description;
            _uds = ((string)root.Attribute("style") ?? "KWP").ToUpperInvariant() == "UDS";
            _keyBytes = Bytes((string)root.Attribute("keybytes") ?? "EF 8F");
            _sessions = Bytes((string)root.Attribute("sessions"));
            _accepted = Bytes((string)root.Attribute("accept"));
            Links = root.Elements("Link").Select(l => new Link
            {
                Protocols = ((string)l.Attribute("protocol") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries),
                Address = Number(l, "address"),
                RequestId = Number(l, "request"),
                ResponseId = Number(l, "response")
            }).ToList();
            foreach (XElement d in root.Elements("Data"))
            {
                string text = (string)d.Attribute("text");
                _records[Key((string)d.Attribute("sid"), (string)d.Attribute("id"))] =
                    text != null ? Encoding.ASCII.GetBytes(text) : Bytes((string)d.Attribute("hex"));
            }
            foreach (XElement s in root.Elements("Security"))
            {
                _security[Bytes((string)s.Attribute("level"))[0]] = new[] { Bytes((string)s.Attribute("seed")), Bytes((string)s.Attribute("key")) };
                _protected.AddRange(Bytes((string)s.Attribute("protects")));
            }
            foreach (XElement r in root.Elements("Routine"))
            {
                _routines[Hex(Bytes((string)r.Attribute("id")))] = r;
            }
            XElement m = root.Element("Memory");
            Memory = new byte[0];
            _block = 0x80;
            if (m != null)
            {
                MemoryBase = Math.Max(0, Number(m, "base"));
                _fill = Bytes((string)m.Attribute("fill") ?? "FF")[0];
                _block = Number(m, "block") > 0 ? Number(m, "block") : _block;
                string file = (string)m.Attribute("file");
                byte[] content = file != null ? File.ReadAllBytes(Path.Combine(dir, file)) : new byte[0];
                Memory = Enumerable.Repeat(_fill, Math.Max(Number(m, "size"), content.Length)).ToArray();
                content.CopyTo(Memory, 0);
                string save = (string)m.Attribute("save");
                _savePath = save != null ? Path.Combine(dir, save) : null;
            }
        }

        /// <summary>
        /// The link that answers this protocol name (as ProtocolConfig.Protocol spells it) at this
        /// K-line address or CAN request id; null when the unit is not reachable there.
        /// </summary>
        public Link FindLink(string protocol, int address)
        {
            return Links.FirstOrDefault(l => l.Protocols.Any(p => string.Equals(p, protocol, StringComparison.OrdinalIgnoreCase))
                                             && (l.Address == address || l.RequestId == address));
        }

        public void SaveMemory(string path)
        {
            File.WriteAllBytes(path, Memory);
        }

        public byte[] Request(byte[] request)
        {
            if (request == null || request.Length == 0)
            {
                return null;
            }
            lock (this)
            {
                try
                {
                    if (_protected.Contains(request[0]) && !_unlocked)
                    {
                        return Negative(request[0], 0x33);
                    }
                    return Answer(request[0], request);
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                {
                    return Negative(request[0], 0x13);
                }
            }
        }

        private byte[] Answer(byte sid, byte[] rq)
        {
            switch (sid)
            {
                case 0x81:
                    return Reply(sid, _keyBytes);
                case 0x10:
                    if (_sessions.Length > 0 && !_sessions.Contains(rq[1]))
                    {
                        return Negative(sid, 0x12);
                    }
                    Session = rq[1];
                    _unlocked = false;
                    return Reply(sid, rq[1]);
                case 0x11:
                    Session = 0;
                    _unlocked = false;
                    _seedLevel = 0;
                    _transferring = false;
                    return Reply(sid, rq.Skip(1).Take(1).ToArray());
                case 0x3E:
                    if (rq.Length > 1 && (rq[1] & 0x80) != 0)
                    {
                        return null;
                    }
                    return Reply(sid, rq.Skip(1).Take(1).ToArray());
                case 0x1A:
                case 0x21:
                case 0x22:
                case 0x3B:
                case 0x2E:
                    return Identification(sid, rq);
                case 0x27:
                    return SecurityAccess(sid, rq);
                case 0x23:
                case 0x3D:
                    return MemoryByAddress(sid, rq);
                case 0x34:
                case 0x35:
                    return RequestTransfer(sid, rq);
                case 0x36:
                    return TransferData(sid, rq);
                case 0x37:
                    if (!_transferring)
                    {
                        return Negative(sid, 0x24);
                    }
                    _transferring = false;
                    if (!_upload)
                    {
                        Changed();
                    }
                    return Reply(sid);
                case 0x31:
                    return Routine(sid, rq);
                default:
                    if (sid == 0x82 || _accepted.Contains(sid))
                    {
                        return Reply(sid, rq.Skip(1).Take(1).ToArray());
                    }
                    return Negative(sid, 0x11);
            }
        }

        // 1A/21/22 read a record, 3B/2E write one (3B shares 21's local ids, 2E 22's identifiers).
        private byte[] Identification(byte sid, byte[] rq)
        {
            bool write = sid == 0x3B || sid == 0x2E;
            int idLength = sid == 0x22 || sid == 0x2E ? 2 : 1;
            byte[] id = rq.Skip(1).Take(idLength).ToArray();
            string key = Key(sid == 0x3B ? "21" : sid == 0x2E ? "22" : sid.ToString("X2"), Hex(id));
            if (id.Length < idLength)
            {
                return Negative(sid, 0x13);
            }
            if (!_records.ContainsKey(key))
            {
                return Negative(sid, 0x31);
            }
            if (!write)
            {
                return Reply(sid, id, _records[key]);
            }
            _records[key] = rq.Skip(1 + idLength).ToArray();
            return Reply(sid, id);
        }

        private byte[] SecurityAccess(byte sid, byte[] rq)
        {
            byte[][] seedKey;
            if (!_security.TryGetValue((byte)((rq[1] & 1) == 1 ? rq[1] : rq[1] - 1), out seedKey))
            {
                return Negative(sid, 0x12);
            }
            if ((rq[1] & 1) == 1)
            {
                _seedLevel = rq[1];
                return Reply(sid, rq[1], _unlocked ? new byte[seedKey[0].Length] : seedKey[0]);
            }
            if (_seedLevel != (rq[1] - 1))
            {
                return Negative(sid, 0x24);
            }
            _seedLevel = 0;
            if (!rq.Skip(2).SequenceEqual(seedKey[1]))
            {
                return Negative(sid, 0x35);
            }
            _unlocked = true;
            return _uds ? Reply(sid, rq[1]) : Reply(sid, rq[1], 0x34);
        }

        // 23 reads and 3D writes memory: UDS sid, format, address, size; KWP sid, 3-byte address, size byte.
        private byte[] MemoryByAddress(byte sid, byte[] rq)
        {
            int i = 1;
            long address, size;
            ReadRange(rq, ref i, false, out address, out size);
            long offset = Offset(address, size);
            if (offset < 0)
            {
                return Negative(sid, 0x31);
            }
            if (sid == 0x23)
            {
                return Reply(sid, Memory.Skip((int)offset).Take((int)size).ToArray());
            }
            if (rq.Length - i != size)
            {
                return Negative(sid, 0x13);
            }
            Array.Copy(rq, i, Memory, offset, size);
            Changed();
            return Reply(sid, rq.Skip(1).Take(_uds ? i - 1 : 3).ToArray());
        }

        // 34 (download) and 35 (upload): UDS sid, data format, format, address, size; KWP sid,
        // 3-byte address, data format, 3-byte size. The reply gives the longest 36 request (UDS)
        // or 36 message (KWP) the unit takes.
        private byte[] RequestTransfer(byte sid, byte[] rq)
        {
            int i = 1;
            long address, size;
            ReadRange(rq, ref i, true, out address, out size);
            _offset = Offset(address, size);
            if (_offset < 0)
            {
                return Negative(sid, 0x31);
            }
            _left = size;
            _upload = sid == 0x35;
            _transferring = true;
            _sequence = 1;
            return _uds ? Reply(sid, 0x20, (byte)((_block + 2) >> 8), (byte)(_block + 2)) : Reply(sid, (byte)(_block + 1));
        }

        private byte[] TransferData(byte sid, byte[] rq)
        {
            if (!_transferring)
            {
                return Negative(sid, 0x24);
            }
            byte[] counter = _uds ? new[] { rq[1] } : new byte[0];
            if (_uds && rq[1] != _sequence)
            {
                return Negative(sid, 0x73);
            }
            int start = 1 + counter.Length;
            int count = _upload ? (int)Math.Min(_block, _left) : rq.Length - start;
            if ((_upload && count == 0) || count > _left || count > _block)
            {
                return Negative(sid, _upload ? (byte)0x24 : (byte)0x71);
            }
            byte[] data = new byte[0];
            if (_upload)
            {
                data = Memory.Skip((int)_offset).Take(count).ToArray();
            }
            else
            {
                Array.Copy(rq, start, Memory, _offset, count);
            }
            _offset += count;
            _left -= count;
            _sequence++;
            return Reply(sid, counter, data);
        }

        // 31: UDS 31 sub-function id-high id-low [format address size]; KWP 31 local-id [3-byte
        // address, 3-byte size]. An erase routine fills the range (or the whole image) with the fill byte.
        private byte[] Routine(byte sid, byte[] rq)
        {
            int i = _uds ? 4 : 2;
            XElement routine;
            if (!_routines.TryGetValue(Hex(rq.Skip(_uds ? 2 : 1).Take(i - (_uds ? 2 : 1)).ToArray()), out routine))
            {
                return Negative(sid, 0x31);
            }
            byte[] echo = rq.Take(i).Skip(1).ToArray();
            if ((bool?)routine.Attribute("erase") == true && (!_uds || rq[1] == 1))
            {
                long address = MemoryBase, size = Memory.Length;
                if (rq.Length > i)
                {
                    ReadRange(rq, ref i, false, out address, out size, 3);
                }
                long offset = Offset(address, size);
                if (offset < 0)
                {
                    return Negative(sid, 0x31);
                }
                for (long a = offset; a < offset + size; a++)
                {
                    Memory[a] = _fill;
                }
                Changed();
            }
            return Reply(sid, echo, Bytes((string)routine.Attribute("result")));
        }

        private void ReadRange(byte[] rq, ref int i, bool transfer, out long address, out long size, int kwpSize = 1)
        {
            if (_uds)
            {
                i += transfer ? 1 : 0;
                int format = rq[i++];
                address = Number(rq, ref i, format & 0x0F);
                size = Number(rq, ref i, format >> 4);
                return;
            }
            address = Number(rq, ref i, 3);
            i += transfer ? 1 : 0;
            size = Number(rq, ref i, transfer ? 3 : kwpSize);
        }

        private long Offset(long address, long size)
        {
            long offset = address - MemoryBase;
            return offset >= 0 && size >= 0 && offset + size <= Memory.Length ? offset : -1;
        }

        private void Changed()
        {
            if (_savePath != null)
            {
                SaveMemory(_savePath);
            }
        }

        private static long Number(byte[] rq, ref int i, int count)
        {
            if (i + count > rq.Length)
            {
                throw new IndexOutOfRangeException();
            }
            long value = 0;
            for (int end = i + count; i < end; i++)
            {
                value = (value << 8) | rq[i];
            }
            return value;
        }

        private static byte[] Reply(byte sid, params object[] parts)
        {
            var reply = new List<byte> { (byte)(sid + 0x40) };
            foreach (object part in parts)
            {
                if (part is byte[] bytes)
                {
                    reply.AddRange(bytes);
                }
                else
                {
                    reply.Add(Convert.ToByte(part));
                }
            }
            return reply.ToArray();
        }

        private static byte[] Negative(byte sid, byte code)
        {
            return new byte[] { 0x7F, sid, code };
        }

        private static int Number(XElement e, string name)
        {
            string text = (string)e.Attribute(name);
            return text == null ? -1 : Convert.ToInt32(text, 16);
        }

        /// <summary>Hex text such as "12 34", "1234" or "12,34" (a 0x prefix is allowed).</summary>
        public static byte[] Bytes(string hex)
        {
            string digits = (hex ?? "").Replace("0x", "").Replace(" ", "").Replace(",", "");
            return Enumerable.Range(0, digits.Length / 2).Select(n => Convert.ToByte(digits.Substring(n * 2, 2), 16)).ToArray();
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private static string Key(string sid, string id)
        {
            return sid.ToUpperInvariant() + ":" + Hex(Bytes(id));
        }
    }
}
