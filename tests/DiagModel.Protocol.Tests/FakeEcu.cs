/*
 * Stands in for the vehicle connector in protocol tests. Set fills a table of records for each
 * unit address, and SetProtocolConfig picks which unit later requests reach through its
 * MessageAddress. SendRead logs every request in Requests for the test to inspect, then answers it
 * from that table or stores a 09 write into it. The device queries return fixed values, and
 * Initialize always succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using DiagnoseFramework;
using StandInEcu;

namespace DiagModel.Protocol.Tests
{
    /// <summary>
    /// A test connector for the jobs that cannot run through Vci: units by address, each with records
    /// by id (hex), answered sid + 0x40, id, record (or 7F sid 31); 09 writes one.
    /// </summary>
    public class FakeEcu : IVehicleConnector
    {
        /// <summary>
        /// The inner key is the uppercase hex of every request byte after the sid, with no
        /// separators: 21 01 looks up "01" and 22 F1 90 looks up "F190". Ids given to Set must be
        /// spelled the same way to match.
        /// </summary>
        public readonly Dictionary<byte, Dictionary<string, byte[]>> Units = new Dictionary<byte, Dictionary<string, byte[]>>();
        /// <summary>
        /// Holds every request in call order, including null, empty and write requests, and those
        /// sent through Send.
        /// </summary>
        public readonly List<byte[]> Requests = new List<byte[]>();
        private ProtocolConfig _config;

        public static byte[] Hex(string text) { return Ecu.Bytes(text); }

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
            // An empty array, not null, is the reply when the request is empty or no unit sits at
            // the configured message address.
            if (request == null || request.Length == 0 || !Units.TryGetValue(_config.MessageAddress, out unit)) return new byte[0];
            var sid = request[0];
            var echo = new[] {(byte) (sid + 0x40)}.Concat(request.Skip(1));
            byte[] data;
            if (sid == 0x09)
            {
                // For example, 09 05 AA BB stores AA BB under "05" and replies 49 05.
                unit[Key(request, 1, 1)] = request.Skip(2).ToArray();
                return echo.Take(2).ToArray();
            }
            // A hit gives sid + 0x40, the request bytes and the record, so 21 01 with record AA BB
            // gives 61 01 AA BB. A miss gives 7F 21 31.
            return unit.TryGetValue(Key(request, 1, request.Length - 1), out data)
                ? echo.Concat(data).ToArray()
                : new byte[] {0x7F, sid, 0x31};
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return dataToSend.Select(SendRead).ToList();
        }

        public void SetProtocolConfig(ProtocolConfig protocolConfig)
        {
            _config = protocolConfig;
        }

        public bool Initialize(CommandContainer[] initialCommand) { return true; }

        public ControlModuleID[] DiscoverModulesBMWDCAN()
        {
            // Each unit in the table yields one entry, with only DeviceAddress set.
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
        /// <summary>
        /// The reply is dropped, but the request is still logged and a 09 write is still stored.
        /// </summary>
        public void Send(byte[] dataToSend) { SendRead(dataToSend); }
        public void PurgeRX() { }
        public void Disconnect() { }
    }
}
