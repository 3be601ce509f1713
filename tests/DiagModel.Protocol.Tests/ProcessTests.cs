using System;
using System.IO;
using System.Linq;
using DiagnoseFramework;
using StandInEcu;
using VciNet;
using Xunit;

namespace DiagModel.Protocol.Tests
{
    /// <summary>
    /// The 002 jobs on a module loaded from Data/Module.xml (unit address 0x10), through Vci on the
    /// stand-in cable and ECU of Data/ecu.xml, or on a FakeEcu where noted.
    /// </summary>
    public class ProcessTests
    {
        private readonly ControlModule cm;
        private readonly FakeEcu ecu = new FakeEcu();

        public ProcessTests()
        {
            // The lookups are shared once loaded; each test loads its own module.
            VAGSharedObjects.VagObjLoaded = false;
            cm = new ControlModule(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Module.xml"));
            ecu.SetProtocolConfig(cm.ProtocolConfig);
            ecu.Set(0x10, "02", "05 81");
        }

        // A fresh stand-in ECU of Data/ecu.xml (one text replaced), connected to as Flash does.
        private Vci Connect(string from = "KWP", string to = "KWP")
        {
            var path = Path.Combine(Path.GetTempPath(), "diagmodel-ecu.xml");
            File.WriteAllText(path, File.ReadAllText("Data/ecu.xml").Replace(from, to));
            Environment.SetEnvironmentVariable(Ecu.Setting, path);
            Ecu.Load(path);
            var vci = new Vci();
            vci.SetProtocolConfig(cm.ProtocolConfig);
            vci.Initialize(cm.CommandConnect);
            return vci;
        }

        // The module names the protocol as ProcessActualValues does; the unit answers the define
        // (2C, accepted) and holds the defined record at 21 F0.
        [Fact]
        public void ActualValues_DefinedRecordIsReadBackAsValues()
        {
            cm.ProtocolConfig.Protocol = "Kwp2000";
            cm.SelectedActualValues = cm.ActualValues.Take(2).ToArray();
            var av = new ProcessActualValues(cm, Connect());

            Assert.True(av.CreateActualValueView());
            Assert.Equal(new[] {"1000", "50"}, av.RefreshActualValuesView());
        }

        [Fact]
        public void ReadyStatusAndInputSignals_TestBitsOfOneSharedBlock()
        {
            cm.ProtocolConfig.Protocol = "Kwp2000";
            var av = new ProcessActualValues(cm, Connect());

            Assert.Equal(new[] {true, false}, av.RefreshReadyStatus());
            Assert.Equal(new[] {"Active", "BaseException"}, av.RefreshInputSignals());
        }

        [Fact]
        public void InputSignals_ByteJustPastTheReplyIsSkipped()
        {
            cm.ProtocolConfig.Protocol = "Iso14230";

            Assert.Equal(new[] {"Active", null}, new ProcessActualValues(cm, Connect()).RefreshInputSignals());
        }

        [Fact]
        public void ActualValues_VagAdaptationValueFindsTheLastLookup()
        {
            cm.ProtocolConfig.Protocol = "Kwp2000";
            cm.FaultCodeFormat = "Vag";
            cm.SelectedActualValues = new[] {cm.ActualValues[2]};

            Assert.Equal(new[] {"Open"}, new ProcessActualValues(cm, Connect()).RefreshActualValuesView());
        }

        [Theory]
        [InlineData("KWP2000", "21 07")]
        [InlineData("UDS", "01 07")]
        public void Coding_WrittenCodingIsReadBack(string protocol, string block)
        {
            cm.ProtocolConfig.Protocol = protocol;
            cm.ProtocolConfig.SourceCanId = 0x7E0;
            var coding = new ProcessCoding(cm, Connect());
            bool success;

            Assert.True(coding.WriteCoding(Ecu.Bytes(block), false, new byte[] {0xAA, 0xBB}));
            Assert.Equal(new byte[] {0xAA, 0xBB}, coding.ReadCoding(Ecu.Bytes(block), false, out success));
            Assert.True(success);
        }

        // The stand-in ECU has no user data (services 09/02): on the fake.
        [Fact]
        public void UserData_WrittenDataIsReadBack()
        {
            cm.ProtocolConfig.Protocol = Protocols.KWP2000_fast;
            var coding = new ProcessCoding(cm, ecu);
            bool success;

            Assert.True(coding.WriteUserData(0x05, new byte[] {1, 2, 3}));
            Assert.Equal(new byte[] {1, 2, 3}, coding.ReadUserData(0x05, out success));
        }

        [Theory]
        [InlineData("03", 2, "12 34 56")]
        [InlineData("30", 16, "")]
        public void VagCodingRead_CodingTypeGivesResultAndCoding(string type, int expected, string coding)
        {
            int result;

            Assert.Equal(Ecu.Bytes(coding), new ProcessCoding(cm, Connect("03 12 34", type + " 12 34")).VAGCodingRead(out result));
            Assert.Equal(expected, result);
        }

        // The unit still takes the key to its level-01 seed: the job asked for one and sent no key.
        [Theory]
        [InlineData("00 00", true)]
        [InlineData("12 34", false)]
        public void SecureAccess_OnlyAnUnlockedUnitCountsAsGranted(string seed, bool granted)
        {
            var vci = Connect("seed=\"12 34\"", "seed=\"" + seed + "\"");

            Assert.Equal(granted, new ProcessSecureAccess(cm, vci).SecureAccess());
            Assert.Equal(Ecu.Bytes("67 02 34"), vci.SendRead(Ecu.Bytes("27 02 AB CD")));
        }

        [Fact]
        public void Cbs_ItemsAreReadAndAResetWritesTheYearTheReaderReads()
        {
            var vci = Connect();
            var cbs = new ProcessCBS(cm, vci);

            var items = cbs.GetCBSValues(false);

            Assert.Equal(new[] {"Change engine oil", "Brake fluid"}, items.Select(i => i.Desc));
            Assert.Equal(new short[] {5000, 500}, items.Select(i => i.RemainingDistace));
            Assert.Equal(new byte[] {21, 16}, items.Select(i => i.ServiceYear));
            Assert.Equal(0, cbs.ResetCBSValue(items[1], 0, 0, 6, 16));
            var write = vci.SendRead(Ecu.Bytes("22 10 01")); // the unit's record, as the reset wrote it
            Assert.Equal(new byte[] {0x62, 0x10, 0x01, 0x01, 0x14}, write.Take(5));
            Assert.Equal(new byte[] {6, 0xD0}, write.Skip(11).Take(2));
        }

        // 24 bytes whose first id is unknown fit neither item layout; 5 bytes hold no whole item.
        [Theory]
        [InlineData("01 13 88", "05 13 88")]
        [InlineData("02 50 00 06 15 00 00 00 14 01 F4 02 01 64 00 06 D0 00 00 00", "02")]
        public void Cbs_RecordWithNoWholeItemListsNone(string from, string to)
        {
            Assert.Empty(new ProcessCBS(cm, Connect(from, to)).GetCBSValues(false));
        }

        [Fact]
        public void EraseFaultCodes_SendsTheModulesClearCommand()
        {
            new ProcessFaultCodes(cm, ecu).EraseFaultCodes(false);

            Assert.Equal(new[] {"14-FF-00"}, ecu.Requests.Select(r => BitConverter.ToString(r)));
        }

        [Theory]
        [InlineData("19", "59", true)]
        [InlineData("59", "19", true)]
        [InlineData("19", "7F 19 31", false)]
        [InlineData("19", "", false)]
        public void ValidateResponse_ReplyIdIsRequestIdPlus40(string sent, string received, bool valid)
        {
            Assert.Equal(valid, new ProcessFaultCodes(cm, ecu).ValidateResponse(ecu, FakeEcu.Hex(sent), FakeEcu.Hex(received)));
        }

        // Vci's own DiscoverModulesBMWDCAN lists no modules: on the fake.
        [Fact]
        public void DiscoverModulesBmwdcan_ListsTheUnitsOnTheBus()
        {
            ecu.Set(0x60, "80", "");

            Assert.Equal(new byte[] {0x10, 0x60}, new ProcessIdentification(cm, ecu).DiscoverModulesBmwdcan().Select(m => m.DeviceAddress));
            Assert.Equal(0xDF, cm.ProtocolConfig.MessageAddress);
            Assert.False(cm.ProtocolConfig.FilterCAN);
        }
    }
}
