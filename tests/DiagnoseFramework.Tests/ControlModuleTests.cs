/*
 * Checks that ControlModule reads a module definition file into its commands, protocol settings,
 * information items, fault codes, actual values, signals, ready status, activations, freeze-frame
 * layout and lookups. The inputs are files in the Data folder next to the test binary or small
 * temporary files. Several members are static (SelectedLanguage, ModuleReference and the shared
 * lookup flags), so each test sets what it depends on, and the language test restores its value.
 * The last theory checks FindModuleId against the reference files in that same folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DiagnoseFramework.Tests
{
    public class ControlModuleTests
    {
        /// <summary>
        /// Keeps a trailing slash because paths are built by plain concatenation (DataPath +
        /// "Module.xml"), and ModuleReferences gets this same folder.
        /// </summary>
        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data") + "/";

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every one.
        /// </summary>
        public ControlModuleTests()
        {
            // The lookup cache is process-wide; each test starts from an empty one.
            VAGSharedObjects.VagObjLoaded = false;
            VAGSharedObjects.VagFaultsLoaded = false;
        }

        /// <summary>
        /// Each command becomes its spaced hex, joined with "|". Two commands give "18 02 FF 00|18
        /// 02 00 00".
        /// </summary>
        private static string Hex(CommandContainer[] commands)
        {
            return string.Join("|", commands.Select(c => StringFunctions.ConvertBytesToHexString(c.command)));
        }

        /// <summary>
        /// The body is wrapped in a &lt;Module&gt; root. The temp file is deleted in finally, even
        /// if the constructor throws, so these tests depend on ControlModule reading the whole file
        /// in its constructor.
        /// </summary>
        private static ControlModule LoadXml(string body)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<Module>" + body + "</Module>");
                return new ControlModule(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void LoadsPlainModuleDefinition()
        {
            // The cast reaches members that the tests read only through ControlModule, such as
            // Description, CommandDisconnect and ActualValues.
            IControlModule module = new ControlModule(DataPath + "Module.xml");
            var cm = (ControlModule) module;

            Assert.Equal("12", module.ModuleID);
            Assert.Equal("Engine control", cm.Description);
            Assert.Equal("18 02 FF 00|18 02 00 00", Hex(module.CommandReadFaults));
            Assert.Equal("17 FF 00", Hex(module.CommandReadShadowFaults));
            Assert.Equal("14 FF 00", Hex(module.CommandClearFaults));
            Assert.True(module.ClearFaultsSeedKeyRequired);
            Assert.Equal("14 FF 01", Hex(module.CommmandClearShadowFaults));
            Assert.Equal("81|10 89", Hex(module.CommandConnect));
            Assert.Equal("82", Hex(cm.CommandDisconnect));

            var pc = module.ProtocolConfig;
            Assert.Equal("KWP2000", pc.Protocol);
            // Comparing two object arrays checks the whole protocol row in one assertion. The int
            // casts are needed because a boxed value of another numeric type never equals a boxed
            // int literal. 241 is 0xF1.
            Assert.Equal(new object[] {18, 18, 241, 10400, 0x7E0, 0xFF, "01 02", true, "Fast"},
                new object[] {(int) pc.InitAddress, (int) pc.MessageAddress, (int) pc.ToolAddress, pc.BaudRate,
                    (int) pc.DeviceCanId, pc.Login, StringFunctions.ConvertBytesToHexString(pc.RouteConfig),
                    pc.FilterCAN, pc.InitType});

            Assert.True(module.InformationSeedKeyRequired);
            // Each item is flattened to desc|format|read|write|start|length. The first item has no
            // write command, so that field is empty.
            Assert.Equal(new[] {"Part number|ascii|1A 80||3|10", "Date|bcd|1A 81|3B 81|2|4"},
                module.Informations.Select(i => string.Join("|", i.desc, i.format,
                    StringFunctions.ConvertBytesToHexString(i.readCommand),
                    StringFunctions.ConvertBytesToHexString(i.writeCommand), i.startPos, i.length)));

            Assert.Equal(new object[] {"hhhh", 3, 2, 1, "2", true},
                new object[] {module.FaultCodeFormat, module.FaultCodePacketLength, module.FaultCodeByteLength,
                    module.FaultCodeOffset, module.FreezeFrameType, module.SupportsFreezeFrames});
            // 418 and 43 are 0x1A2 and 0x2B. The second code has no PCode and an empty field in
            // its place.
            Assert.Equal(new[] {"418|Air mass low|P0102|2|False", "43|Coolant sensor||0|True"},
                module.PossibleFaultCodes.Select(f =>
                    string.Join("|", f.FaultId, f.FaultDesc, f.PCode, f.Priority, f.Subtract)));

            Assert.Equal(4, cm.ActualValuesSelectionLimit);
            // RawValue.Length checks the size of the raw buffer that each value was given.
            Assert.Equal(new[] {"1|Engine speed|21 01|2|2|0.25|rpm", "2|Coolant|21 01|4|1|1|C", "3|Pump|21 02|1|1|0|"},
                cm.ActualValues.Select(a => string.Join("|", a.AVId, a.Desc,
                    StringFunctions.ConvertBytesToHexString(a.RequestBlock), a.BytePos, a.RawValue.Length, a.DataA,
                    a.Units)));
            var pump = cm.ActualValues[2];
            // A mask of 15 is 0x0F.
            Assert.Equal(new object[] {15, 3, "On", "Off", true},
                new object[] {(int) pump.Mask, pump.BitPos, pump.BitSet, pump.BitOff, pump.ProgrammingVoltage});
            Assert.Equal(new[] {"1:Engine", "2:Temperatures"},
                cm.ActualValueGroups.Select(g => g.SortPost + ":" + g.Desc));

            Assert.True(cm.InputSignalSeedKeyRequired);
            Assert.Equal(new[] {"Brake switch|21 03|1|16|On|3", "Park|21 03|2|0||3"},
                module.InputSignals.Select(s => string.Join("|", s.desc,
                    StringFunctions.ConvertBytesToHexString(s.requestBlock), s.bytePos, s.BitPos, s.trueValue,
                    s.BlockId)));
            // values is indexed by signal value, so entry 1 of the second signal must read
            // "Drive".
            Assert.Equal("Drive", module.InputSignals[1].values[1]);

            Assert.True(cm.ReadyStatusSeedKeyRequired);
            Assert.Equal(new[] {"Catalyst|3|16|Ready", "Oxygen sensor|3|32|"},
                module.ReadyStatus.Select(r => string.Join("|", r.Desc, r.BytePos, r.BitPos, r.TrueValue)));

            Assert.Equal("Fuel pump|Engine off|30 01 07|30 01 08",
                string.Join("|", cm.Activations[0].desc, cm.Activations[0].warning, Hex(cm.Activations[0].startCommand)));
            Assert.True(cm.ActivationMatchDMEType);
            Assert.Equal(new[] {"Reset adaptations|31 01|reset|True", "Reset service|31 02||False"},
                cm.Commands.Select(c => string.Join("|", c.desc, Hex(c.startCommand), c.operationType,
                    c.seedKeyRequired)));

            // Each reference is flattened to fault code, then its reference ids, separated by
            // commas.
            Assert.Equal(new[] {"418:1,2,0,0", "43:2,0,0,0"},
                module.FreezeFrameReferances.Select(r => r.faultCode + ":" + string.Join(",", r.referances)));
            Assert.Equal(new[] {"1|Speed|10|2|4|rpm", "2|Temperature|0|0.5|1|C"},
                module.FreezeFrameFormulas.Select(f =>
                    string.Join("|", f.refID, f.description, f.adder, f.muliplier, f.divisor, f.units)));
            var format = module.FreezeFrameFormatting;
            // Each freeze-frame position prints as milage,val1,val2, and the positions are joined
            // by "|" after the scalar fields.
            Assert.Equal("12 00|3|5|6|0.5|7,9,10|13,15,16", string.Join("|",
                StringFunctions.ConvertBytesToHexString(format.readCommand), format.faultCodePostion,
                format.countPosition, format.pCodePosition, format.milageMultiplier,
                string.Join("|", format.freezeFramePositions.Select(p => p.milage + "," + p.val1 + "," + p.val2))));

            // Two lookup rows share type and byte_1 and differ only in byte_2, so both must be
            // kept.
            Assert.Equal(new[] {"4|1|10|Open", "4|1|11|Closed"},
                module.VAGLookups.Select(l => string.Join("|", l.type, l.byte_1, l.byte_2, l.description)));
        }

        [Fact]
        public void TextFollowsSelectedLanguage()
        {
            // The language is static and shared by every test, so finally restores it even when an
            // assertion fails.
            ControlModule.SelectedLanguage = "DE";
            try
            {
                var module = new ControlModule(DataPath + "Module.xml");
                Assert.Equal("Motorsteuerung", module.Description);
                Assert.Equal("Luftmasse", module.PossibleFaultCodes[0].FaultDesc);
            }
            finally
            {
                ControlModule.SelectedLanguage = null;
            }
        }

        [Fact]
        public void MalformedFileGivesEmptyModule()
        {
            // A file that cannot be parsed must not throw. It leaves a module whose reference
            // members are null and whose lists are empty.
            var module = new ControlModule(DataPath + "Malformed.xml");
            Assert.Null(module.ModuleID);
            Assert.Null(module.CommandConnect);
            Assert.False(module.SupportsActualValues);
            Assert.Empty(module.Informations);
            Assert.Empty(module.FaultCodeConfig.PossibleFaultCodes);
        }

        [Fact]
        public void FaultCodeConfigHoldsPossibleFaultCodes()
        {
            // The faultId attribute is read as hex, so "01A2" lands under key 418 and "2B" under
            // 43.
            var module = LoadXml("<faultCode faultId=\"01A2\">Air mass</faultCode><faultCode faultId=\"2B\">Coolant</faultCode>");
            Assert.Equal("Air mass", module.FaultCodeConfig.PossibleFaultCodes[0x01A2].FaultDesc);
            Assert.Equal("Coolant", module.FaultCodeConfig.PossibleFaultCodes[0x2B].FaultDesc);
        }

        [Fact]
        public void SingleVagLookupLoads()
        {
            // A file with a single lookup must still yield exactly one entry.
            var module = LoadXml("<VAGLookup type=\"4\" byte_1=\"01\" byte_2=\"0A\">Open</VAGLookup>");
            Assert.Equal("Open", module.VAGLookups.Single().description);
        }

        [Theory]
        [InlineData("1,2,3")]
        [InlineData("1,2,3,")]
        public void ActualValueGroupKeepsEveryId(string avsList)
        {
            // A trailing comma in avsList must add no extra or zero id.
            var module = LoadXml("<actualValueGroup sortPos=\"1\" avsList=\"" + avsList + "\">Engine</actualValueGroup>");
            Assert.Equal(new[] {1, 2, 3}, module.ActualValueGroups[0].AVIds);
        }

        /// <summary>
        /// Address 0x32 with variant 0311 and index 0A02 with address 0x12 both find nothing, and
        /// all three outputs are expected to be empty strings, not null. Variant 9999 still
        /// resolves to module 12.
        /// </summary>
        [Theory]
        [InlineData(0x12, "0A01", "9999", "12", "DME12.xml", "Engine, any variant")]
        [InlineData(0x32, "0B02", "4142", "32A", "EGS32A.xml", "Gearbox AB")]
        [InlineData(0x32, "0B02", "0310", "32B", "EGS32B.xml", "Gearbox 0310")]
        [InlineData(0x32, "0B02", "0311", "", "", "")]
        [InlineData(0x12, "0A02", "0000", "", "", "")]
        public void FindsModuleIdInReferences(int address, string diagnosticIndex, string variant, string id,
            string fileName, string description)
        {
            // ModuleReference is static, so each case sets it afresh.
            ControlModule.ModuleReference = new ModuleReferences(DataPath);
            string foundFile, foundDescription;
            Assert.Equal(id, ControlModule.FindModuleId((byte) address, diagnosticIndex, variant, out foundFile,
                out foundDescription));
            Assert.Equal(fileName, foundFile);
            Assert.Equal(description, foundDescription);
            // FoundModuleDesc is checked only after a match; nothing is asserted about it when no
            // module is found.
            if (id != "")
                Assert.Equal(description, ControlModule.FoundModuleDesc);
        }
    }
}
