/*
 * Tests Vci against the cable and ECU described in Data/ecu.xml. Attach copies that file to the
 * temp folder with one text replacement, points the Ecu.Setting variable at the copy and loads it,
 * and a Vci created afterwards finds the cable through that variable. Dispose clears the variable
 * after every test, so each test must set it itself. NoCableWithoutTheSetting and
 * ReopeningFindsTheCableGone rely on it being absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DiagnoseFramework;
using HidLibrary;
using StandInEcu;
using Xunit;

namespace VciNet.Tests
{
    // The stand-in cable and ECU from Data/ecu.xml, attached through the PELNE_STANDIN_ECU setting.
    public class VciTests : IDisposable
    {
        /// <summary>
        /// The defaults replace 12.6 with itself, leaving the text unchanged. Every call overwrites
        /// the same temp file.
        /// </summary>
        private Ecu Attach(string from = "12.6", string to = "12.6")
        {
            string path = Path.Combine(Path.GetTempPath(), "vci-ecu.xml");
            File.WriteAllText(path, File.ReadAllText("Data/ecu.xml").Replace(from, to));
            Environment.SetEnvironmentVariable(Ecu.Setting, path);
            return Ecu.Load(path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Ecu.Setting, null);
        }

        [Theory]
        [InlineData("12.6", true)]
        [InlineData("9.5", false)]
        public void DetectsCableAndReportsItsSettings(string voltage, bool powered)
        {
            // Replacing 12.6 with 9.5 makes the cable report no external power and a voltage of 0,
            // compared to one decimal place.
            Attach("12.6", voltage);
            var vci = new Vci();
            Assert.True(vci.DevicePreset);
            // DevicePreset is already true straight after construction, and this result is not
            // checked.
            vci.IsDevicePresent();
            Assert.Equal("PT", vci.ProductVersion);
            Assert.Equal("VCI-Pro", vci.HardwareVersion);
            Assert.Equal("1A2B3C4D-5E6F7081-92A3B4C5-D6E7F809", vci.ReportSerialNumber());
            Assert.Equal("2.10", vci.ReportFirmwareVersion());
            Assert.Equal(powered, vci.ReportExternalPowerStatus());
            Assert.Equal(powered ? 12.6 : 0, vci.CurrentVoltage(), 1);
        }

        // The stand-in cable holds no signature: it is refused on every call, not only the first.
        [Fact]
        public void SignatureCheckRefusesTheStandInCable()
        {
            Attach();
            var vci = new Vci();
            // An empty string comes back both before and after IsValid fails.
            Assert.Equal("", vci.IsDevicePresent());
            Assert.False(vci.IsValid());
            Assert.Equal("", vci.IsDevicePresent());
        }

        [Theory]
        [InlineData("UDS", 0x7E0, 0x00, "10 89", true)]
        [InlineData("KWP2000", 0x000, 0x11, "81", true)]
        [InlineData("KWP2000", 0x000, 0x10, "81", false)]
        public void DiagnosticRequestReachesTheEcu(string protocol, int canId, int address, string init, bool answers)
        {
            Attach();
            var vci = new Vci();
            // DeviceCanId is SourceCanId plus 8, so 0x7E0 gives 0x7E8. For KWP2000 both ids are 0
            // and MessageAddress picks the unit, where only 0x11 answers.
            vci.SetProtocolConfig(new ProtocolConfig { Protocol = protocol, SourceCanId = (ushort)canId, DeviceCanId = (ushort)(canId + 8), MessageAddress = (byte)address });
            Assert.Equal(answers, vci.Initialize(new[] { new CommandContainer { command = Ecu.Bytes(init) } }));
            // Without an answer, SendRead and Read return an empty array, not null.
            byte[] expected = answers ? Ecu.Bytes("5A 9B").Concat(Encoding.ASCII.GetBytes("1037156SW1234567")).ToArray() : new byte[0];
            Assert.Equal(expected, vci.SendRead(new byte[] { 0x1A, 0x9B }));
            // A separate Send followed by Read must yield the same bytes as SendRead.
            vci.Send(new byte[] { 0x1A, 0x9B });
            Assert.Equal(expected, vci.Read());
        }

        // The unit keeps one of its two links.
        [Theory]
        [InlineData("UDS", "Both K-lines are working normally vehicle bus detected.  ")]
        [InlineData("KWP2000", "No bus connected on either K-Line  ")]
        public void LineTestSeesTheBusOnlyWithAKLineUnit(string removedLink, string expected)
        {
            Attach("<Link protocol=\"" + removedLink, "<Gone protocol=\"" + removedLink);
            string status;
            new Vci().LineTest(out status);
            // The status is compared exactly, including its trailing spaces.
            Assert.Equal(expected, status);
        }

        // 61 01 and 123 bytes: a reply gathered over NEXT_FRAME reports keeps its last byte.
        [Fact]
        public void LongReplyArrivesWhole()
        {
            Attach();
            var vci = new Vci();
            vci.SetProtocolConfig(new ProtocolConfig { Protocol = "KWP2000", MessageAddress = 0x11 });
            vci.Initialize(new[] { new CommandContainer { command = new byte[] { 0x81 } } });
            byte[] reply = vci.SendRead(new byte[] { 0x21, 0x01 });
            // 125 bytes are the 2-byte header plus the 123 data bytes, so index 124 holds the last
            // byte.
            Assert.Equal(125, reply.Length);
            Assert.Equal((byte)'2', reply[124]);
        }

        [Fact]
        public void VinSlotsHoldThreeNumbers()
        {
            Attach();
            var vci = new Vci();
            // Seven-character VINs are accepted. An eight-character one is refused, and so is a
            // fourth once three slots are full; GetStoredVins returns them in the order added.
            Assert.False(vci.CheckVIN("5S12345"));
            Assert.True(vci.AddVin("5S12345", 3));
            Assert.False(vci.AddVin("TOOLONG1", 3));
            Assert.True(vci.AddVin("6S12345", 3));
            Assert.True(vci.AddVin("7S12345", 3));
            Assert.False(vci.AddVin("8S12345", 3));
            Assert.True(vci.CheckVIN("5S12345"));
            Assert.Equal(new[] { "5S12345", "6S12345", "7S12345" }, vci.GetStoredVins());
        }

        [Fact]
        public void FirmwareUpdateWritesEveryBlockInBootloaderMode()
        {
            Ecu ecu = Attach();
            // i * 7 is cut to a byte, so 37 gives 259, which becomes 3. This fills 300 bytes
            // without a repeating short pattern.
            var firmware = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            string file = Path.Combine(Path.GetTempPath(), "vci-firmware.bin");
            File.WriteAllBytes(file, firmware);
            var vci = new Vci();
            Assert.True(vci.UpdateFirmware(file));
            // The firmware must sit in the cable's flash from 0x8000, and the cable must have left
            // bootloader mode afterwards.
            Assert.Equal(firmware, VciCable.For(ecu).Flash.Skip(0x8000).Take(300));
            Assert.False(VciCable.For(ecu).Bootloader);
        }

        [Fact]
        public void BootloaderModeIsReportedAfterLeavingIt()
        {
            Attach();
            var vci = new Vci();
            Assert.True(vci.EnterBootloader());
            Assert.True(vci.IsInBootloader());
            Assert.True(vci.LeaveBootloader());
            Assert.False(vci.IsInBootloader());
        }

        [Fact]
        public void NoCableWithoutTheSetting()
        {
            var vci = new Vci();
            Assert.False(vci.DevicePreset);
            Assert.Equal("", vci.IsDevicePresent());
            Assert.False(vci.ReportExternalPowerStatus());
            // A null constructor argument also leaves no cable.
            Assert.False(new Vci(null).DevicePreset);
        }

        [Fact]
        public void ReopeningFindsTheCableGone()
        {
            Attach();
            var vci = new Vci();
            // Clearing the setting after construction makes ReOpenDevice report no device, so the
            // earlier cable is not kept.
            Environment.SetEnvironmentVariable(Ecu.Setting, null);
            vci.ReOpenDevice();
            Assert.False(vci.DevicePreset);
        }
    }
}
