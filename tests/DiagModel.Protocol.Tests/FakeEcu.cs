using System;
using System.Collections.Generic;
using System.Linq;
using DiagnoseFramework;

namespace DiagModel.Protocol.Tests
{
    /// <summary>
    /// A test stand-in for the cable and the units behind it: units by address, each a set of
    /// records by identifier (hex text), answered by the usual KWP2000/UDS service rules. A
    /// positive reply is the service id + 0x40 and the echoed identifier; an unknown record gives
    /// 7F sid 31; an absent unit gives no reply. Every request is kept in Requests.
    /// </summary>
    public class FakeEcu : IVehicleConnector
    {
        public readonly Dictionary<byte, Dictionary<string, byte[]>> Units = new Dictionary<byte, Dictionary<string, byte[]>>();
        public readonly List<byte[]> Requests = new List<byte[]>();
        private readonly Dictionary<byte, List<Tuple<string, int, int>>> _defined = new Dictionary<byte, List<Tuple<string, int, int>>>();
        private ProtocolConfig _config;

        public static byte[] Hex(string text)
        {
            return text.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        private static string Key(byte[] data, int start, int length)
        {
            return string.Concat(data.Skip(start).Take(length).Select(b => b.ToString("X2")));
        }

        public FakeEcu Set(byte address, string id, string data)
        {
            if (!Units.ContainsKey(address)) Units[address] = new Dictionary<string, byte[]>();
            Units[address][id] = Hex(data);
            return this;
        }

        public byte[] SendRead(byte[] request)
        {
            Requests.Add(request);
            Dictionary<string, byte[]> unit;
            if (request == null || request.Length == 0 || !Units.TryGetValue(_config.MessageAddress, out unit)) return new byte[0];
            var sid = request[0];
            var echo = new[] {(byte) (sid + 0x40)}.Concat(request.Skip(1));
            byte[] data;
            switch (sid)
            {
                case 0x10:
                case 0x14:
                    return echo.ToArray();
                case 0x27:
                    return (request[1] & 1) == 1 && unit.TryGetValue("seed", out data)
                        ? echo.Concat(data).ToArray()
                        : new byte[] {0x7F, sid, 0x35};
                case 0x2C:
                    Define(unit, request);
                    return echo.Take(2).ToArray();
                case 0x09:
                case 0x3B:
                case 0x2E:
                    var idLength = sid == 0x2E ? 2 : 1;
                    unit[Key(request, 1, idLength)] = request.Skip(1 + idLength).ToArray();
                    return echo.Take(1 + idLength).ToArray();
            }
            if (sid == 0x21 && request.Length == 2 && request[1] == 0xF0 && _defined.ContainsKey(_config.MessageAddress))
                return echo.Concat(_defined[_config.MessageAddress].SelectMany(d => unit[d.Item1].Skip(d.Item2 - 1).Take(d.Item3))).ToArray();
            return unit.TryGetValue(Key(request, 1, request.Length - 1), out data)
                ? echo.Concat(data).ToArray()
                : new byte[] {0x7F, sid, 0x31};
        }

        // 2C F0 entries: 01 pos len lid posInRecord | 02 pos len cidHi cidLo posInRecord | 04 clears.
        private void Define(Dictionary<string, byte[]> unit, byte[] request)
        {
            if (!_defined.ContainsKey(_config.MessageAddress)) _defined[_config.MessageAddress] = new List<Tuple<string, int, int>>();
            var defined = _defined[_config.MessageAddress];
            for (var i = 2; i < request.Length;)
            {
                var mode = request[i];
                if (mode == 0x04) { defined.Clear(); i++; continue; }
                var idLength = mode == 0x01 ? 1 : 2;
                defined.Add(Tuple.Create(Key(request, i + 3, idLength), (int) request[i + 3 + idLength], (int) request[i + 2]));
                i += 4 + idLength;
            }
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(SendRead).ToList();
        }

        public void SetProtocolConfig(ProtocolConfig protocolConfig)
        {
            _config = protocolConfig;
        }

        public bool Initialize(CommandContainer[] initialCommand)
        {
            return Units.ContainsKey(_config.MessageAddress);
        }

        public ControlModuleID[] DiscoverModulesBMWDCAN()
        {
            return Units.Keys.Select(a => new ControlModuleID {DeviceAddress = a}).ToArray();
        }

        public string IsDevicePresent() { return "FakeEcu"; }
        public bool IsInBootloader() { return false; }
        public bool IsValid() { return true; }
        public string ReportFirmwareVersion() { return "1"; }
        public string ReportSerialNumber() { return "000001"; }
        public bool ReportExternalPowerStatus() { return true; }
        public double CurrentVoltage() { return 12.0; }
        public byte[] Read() { return new byte[0]; }
        public void Send(byte[] dataToSend) { SendRead(dataToSend); }
        public void PurgeRX() { }
        public void Disconnect() { }
    }
}
