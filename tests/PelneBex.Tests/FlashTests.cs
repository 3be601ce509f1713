/*
 * Exercises Flash end to end against the box and ECU that the StandIns base sets up. Attach calls
 * Link with optional text edits and then loads the configuration before any job runs. The tests
 * then drive cable detection, parameter and bin reads, tune and change files, file-name generation
 * and configuration files. Errors collects Flash's messages joined with "; " in the order they
 * occurred. ProgressMessages and ProgressPercent are static on Flash.Flash, and the shared "Flash"
 * collection keeps xUnit from running these tests alongside the client tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DiagnoseFramework;
using Flash;
using MicroCanBox;
using StandInEcu;
using Xunit;

namespace PelneBex.Tests
{
    /// <summary>
    /// Flash's jobs on the stand-in MicroCAN box and ECU.
    /// </summary>
    [Collection("Flash")]
    public class FlashTests : StandIns
    {
        /// <summary>
        /// A new Flash is built after Link so that it meets the edited unit. LoadConfiguration runs
        /// before the first job, as ReportsNoCable also does.
        /// </summary>
        private Flash.Flash Attach(params string[] edits)
        {
            Link(edits);
            var flash = new Flash.Flash(new FlashReadData());
            flash.LoadConfiguration();
            return flash;
        }

        /// <summary>
        /// Asks the ECU directly, bypassing Flash, for the record with the given id. It drops the
        /// first two reply bytes and reads the rest as ASCII, which shows whether a changes-only
        /// write reached the ECU.
        /// </summary>
        private string Record(byte id)
        {
            return Encoding.ASCII.GetString(_ecu.Request(new byte[] { 0x21, id }).Skip(2).ToArray());
        }

        [Theory]
        [InlineData("SW0156", "11", "ME78T")]
        [InlineData("SW0193", "11", "ME781TRecovery")]
        [InlineData("SW0156", "10", "ME711")]
        [InlineData("SW0S3.", "11", "MS31")] // not supported: no process drives it, so it is refused
        public void DetectsCableAndEngineTypeAndReadsParameters(string identification, string address, string type)
        {
            Flash.Flash flash = Attach("SW0156", identification, "address=\"11", "address=\"" + address);
            var cable = new CableInfo();
            Assert.True(flash.PopulateCableInfo(cable));
            // Every row expects the same cable fields, with PoweredOn true and Validated false,
            // whatever engine type follows.
            Assert.Equal(new object[] { "K2CP", "MicroCAN2", "000001", true, false },
                new object[] { cable.Type, cable.ProductCode, cable.SerialNumber, cable.PoweredOn, cable.Validated });
            // For the refused type DMEType is still set, but ReadParameters returns false, leaves
            // VIN null, reads no parameters and reports the connection error.
            bool supported = type != "MS31";
            Assert.Equal(supported, flash.ReadParameters());
            Assert.Equal(type, flash.DMEType);
            Assert.Equal(supported ? Vin : null, flash.FlashReadData.VIN);
            Assert.Equal(supported ? new[] { "VIN", "Software Number", "Prog Code" } : new string[0],
                flash.FlashReadData.ECUParameters.Select(p => p.Description));
            Assert.Equal(supported ? "" : "Could not connect to the engine control module", Errors);
        }

        [Fact]
        public void ReadsBinAndMapToFiles()
        {
            Flash.Flash flash = Attach();
            // The ProTuner check fails, yet ReadParameters below still succeeds over the link made
            // by Attach.
            Assert.False(flash.PopulateCableInfoProTuner(new CableInfo())); // no stand-in passes the cable check
            Assert.True(flash.ReadParameters());
            string bin = Path.Combine(_folder, "car.bin"), map = Path.Combine(_folder, "car.map");
            Assert.True(flash.ReadBin(bin));
            // The same ReadBin call writes the whole image for a .bin name but only the part from
            // offset 0xE0000 on for a .map name, so the extension chooses the range.
            Assert.True(flash.ReadBin(map));
            Assert.Equal(_image, File.ReadAllBytes(bin));
            Assert.Equal(_image.Skip(0xE0000), File.ReadAllBytes(map));
            // A text report with the read range is written next to the bin, named after it with
            // ".txt" appended.
            Assert.Contains("Memory read range  from: 800000 to 900000", File.ReadAllText(bin + ".txt"));
            // ProgressPercent is static, so it shows the state left by the last read.
            Assert.Equal(100, Flash.Flash.ProgressPercent);
        }

        [Fact]
        public void RefusesToReadBelowTwelveVolts()
        {
            // With the shipped RequireVoltage true, ReadParameters still works at 11.2 volts but
            // ReadBin refuses, printing the voltage to two decimals.
            Flash.Flash flash = Attach("12.6", "11.2");
            Assert.True(flash.ReadParameters());
            Assert.False(flash.ReadBin(Path.Combine(_folder, "car.bin")));
            Assert.Equal("Voltage is 11.20 volts, at least 12 volts is required", Errors);
        }

        // The customer reads the car into VIN.trx (twice: a second read onto the same data); the
        // tuner opens it, makes a tune file from a changed bin; the customer writes it back.
        [Theory]
        [InlineData(Vin, "1037356001", "")]
        [InlineData("WP0ZZZ99ZTS000000", "1037356001", "VIN does not match file")]
        [InlineData(Vin, "1037356002", "Software Number of the ECU does not match file")] // ECU changed since the read
        public void WritesTuneFileMadeFromClientFile(string tuneVin, string softwareNumber, string error)
        {
            Flash.Flash flash = Attach();
            var customer = new FlashReadData { OutputPath = _folder };
            Assert.True(flash.ReadClient(customer));
            // A second read into the same FlashReadData must also succeed. Neither read leaves a
            // .tr file, only VIN.trx.
            Assert.True(flash.ReadClient(customer));
            string trx = Path.Combine(_folder, Vin + ".trx");
            Assert.False(File.Exists(Path.Combine(_folder, Vin + ".tr")));

            FlashReadData read = flash.DeSerializeFromXML(trx);
            Assert.Equal(_image, read.ReadData);
            // Parameter 1 is the software number, by the order checked in
            // DetectsCableAndEngineTypeAndReadsParameters. Setting both of its values puts the
            // row's number into the tune file, and in the third row that number no longer matches
            // the ECU.
            read.ECUParameters[1].OriginalValue = read.ECUParameters[1].PresentValue = softwareNumber;
            // Inverting byte 7 of each 4096-byte block (offsets 7, 4103, 8199, …) changes every
            // block while leaving most bytes equal.
            byte[] tuned = read.ReadData.Select((b, i) => i % 4096 == 7 ? (byte)~b : b).ToArray();
            string bin = Path.Combine(_folder, "tune.bin"), tune = Path.Combine(_folder, "tune.tr");
            File.WriteAllBytes(bin, tuned);
            flash.CreateClientTuneFile(new FlashClientTune { VIN = tuneVin, OrigFlashReadData = read }, new List<string> { bin }, tune);

            // The file loaded is tune plus "x", and licenseValid is not checked.
            flash.LoadClientTuneFile(tune + "x", out bool licenseValid);
            Assert.Equal(error == "", flash.WriteClientFile());
            Assert.Equal(error, Errors);
            // On either refusal memory still equals _image.
            Assert.Equal(error == "" ? tuned : _image, _ecu.Memory);
            Assert.Equal(error == "", Flash.Flash.ProgressMessages.Contains("Programming has been completed successfully, turn car off then on again before starting."));
        }

        // The tuner changes a parameter into a changes-only file; the ECU takes it, or refuses it.
        [Theory]
        [InlineData(null, "")]
        [InlineData("<Security level=\"01\" seed=\"12 34\" key=\"AB CD\" protects=\"3B\" />", "Failed to write changes")]
        public void WritesChangesOnlyFile(string security, string error)
        {
            // With null, the replacement text is just "<Routine", since null plus a string is that
            // string, so the unit is unchanged. The other row inserts the Security element before
            // it, and the write fails.
            Flash.Flash flash = Attach("<Routine", security + "<Routine");
            Assert.True(flash.ReadParameters());
            flash.FlashReadData.ECUParameters.Single(p => p.Description == "Prog Code").PresentValue = "P4711";
            string acl = Path.Combine(_folder, Vin + ".acl");
            flash.CreateClientChangeFile(acl);

            flash.LoadClientTuneFile(acl + "x", out bool licenseValid);
            Assert.Equal(error == "", flash.WriteClientFile());
            Assert.Equal(error, Errors);
            // Only a successful write replaces P0815 with P4711, and memory stays _image in both
            // rows.
            Assert.Equal(error == "" ? "P4711" : "P0815", Record(0x99));
            Assert.Equal(_image, _ecu.Memory);
        }

        // The tuner writes a prepared bin. Nothing is written after it by a loaded file with neither
        // changes nor data, a bin that is neither the whole window nor the map area, or a
        // preparation that matches no write type.
        [Fact]
        public void WritesPreparedBinOnlyWhilePrepared()
        {
            Flash.Flash flash = Attach();
            Assert.True(flash.ReadParameters());
            // Reversing the image keeps its full length, so PrepareFileData accepts it under a
            // .bin name.
            byte[] tuned = _image.Reverse().ToArray();
            Assert.True(flash.PrepareFileData(new List<byte[]> { tuned }, new[] { "tune.bin" }, false));
            Assert.True(flash.WriteBin(flash.FlashReadData));
            Assert.Equal(tuned, _ecu.Memory);
            // Writing a bin leaves record 0x99 at P0815.
            Assert.Equal("P0815", Record(0x99));

            // Memory is changed by hand so that before differs from tuned. The last assertion then
            // shows that none of the three later attempts changed anything.
            _ecu.Memory[0] ^= 0xFF;
            byte[] before = _ecu.Memory.ToArray();
            string acl = Path.Combine(_folder, Vin + ".acl");
            // No parameter was changed since ReadParameters, so this file holds neither changes
            // nor data.
            flash.CreateClientChangeFile(acl);
            flash.LoadClientTuneFile(acl + "x", out bool licenseValid);
            Assert.False(flash.WriteClientFile());
            // 0x1000 bytes is neither the whole window nor the map area. PrepareFileData still
            // returns true, but WriteBin refuses the size.
            Assert.True(flash.PrepareFileData(new List<byte[]> { new byte[0x1000] }, new[] { "short.bin" }, false));
            Assert.False(flash.WriteBin(flash.FlashReadData));
            // Its result is ignored; a .daf name matches no write type.
            flash.PrepareFileData(new List<byte[]> { new byte[16] }, new[] { "tune.daf" }, false);
            Assert.False(flash.WriteBin(flash.FlashReadData));
            // The order follows the calls: WriteClientFile, then the size refusal with its own
            // failure message, then the .daf attempt.
            Assert.Equal("Failed to write flash; File is not the correct size for the ECU; Failed to write flash; Failed to write flash", Errors);
            Assert.Equal(before, _ecu.Memory);
        }

        [Fact]
        public void TuneFileTakesProcessorFileNamedInCapitals()
        {
            // There is no Attach here, since building and loading a tune file needs only ModuleId
            // and VIN.
            var flash = new Flash.Flash(new FlashReadData { ModuleId = "ME78T", VIN = Vin });
            string mpc = Path.Combine(_folder, "tune.MPC"), bin = Path.Combine(_folder, "tune.bin"), tune = Path.Combine(_folder, "tune.tr");
            File.WriteAllBytes(mpc, new byte[100]);
            File.WriteAllBytes(bin, new byte[0x100000]);
            flash.CreateClientTuneFile(new FlashClientTune { VIN = Vin, OrigFlashReadData = flash.FlashReadData }, new List<string> { mpc, bin }, tune);
            Assert.Equal("", Errors);
            // The loaded names keep the given order and the upper-case .MPC extension.
            Assert.Equal(new[] { mpc, bin }, flash.LoadClientTuneFile(tune + "x", out bool licenseValid).WriteFileNames);
        }

        // No cable at all, or only the stand-in VCI cable, whose missing signature refuses it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReportsNoCable(bool unsignedVci)
        {
            if (unsignedVci)
            {
                // The setting points at Unit's text with a Vci element inserted before the
                // MicroCan element. Both rows give the same errors, so the unsigned cable counts
                // as no cable.
                Environment.SetEnvironmentVariable(Ecu.Setting, Unit("<MicroCan", "<Vci serial=\"1-2-3-4\" product=\"PT\" hardware=\"02\" voltage=\"12.6\" /><MicroCan"));
            }
            var flash = new Flash.Flash(new FlashReadData());
            flash.LoadConfiguration();
            Assert.False(flash.PopulateCableInfo(new CableInfo()));
            Assert.False(flash.ReadParameters());
            Assert.Equal("Interface cable not found, plug in cable and restart the software; Could not find interface cable", Errors);
        }

        [Fact]
        public void GenFileNamesItsFilesButCannotProduceThem()
        {
            var flash = new Flash.Flash(new FlashReadData());
            string export = Path.Combine(_folder, "out.bin");
            // GenFile names the .paf while it is free and the .daf once the .paf exists. Once both
            // exist, it throws NotSupportedException instead of naming a third.
            Assert.EndsWith("would be: 156_3045.paf", flash.GenFile(export, "0001561230456789", _folder));
            File.WriteAllText(Path.Combine(_folder, "156_3045.paf"), "");
            Assert.EndsWith("would be: 30456789.daf", flash.GenFile(export, "0001561230456789", _folder));
            File.WriteAllText(Path.Combine(_folder, "30456789.daf"), "");
            Assert.Throws<NotSupportedException>(() => flash.GenFile(export, "0001561230456789", _folder));
        }

        // Saving and loading Config.xml beside the program; exporting a customer's
        // ClientConfig.xml into the Client folder, where LoadClientConfiguration looks first.
        [Fact]
        public void SavesLoadsAndExportsConfiguration()
        {
            var flash = new Flash.Flash(new FlashReadData());
            // Config.xml in the working directory is restored and the Client folder deleted in
            // finally, so other tests still load the shipped values.
            string shipped = File.ReadAllText("Config.xml");
            try
            {
                FlashConfiguration config = flash.LoadConfiguration();
                Assert.Equal(new object[] { true, 3 }, new object[] { config.RequireVoltage, config.FrameDelay });
                Assert.Equal(3, flash.LoadClientConfiguration().FrameDelay);
                config.FrameDelay = 7;
                config.LogComms = false;
                Assert.True(flash.SaveConfiguration(config));
                // FrameDelay 7 is kept, but LogComms loads back true although false was saved.
                Assert.Equal(new object[] { 7, true }, new object[] { flash.LoadConfiguration().FrameDelay, flash.LoadConfiguration().LogComms });
                Assert.True(flash.ExportConfiguration(Path.Combine("Client", "ClientConfig.xml"), config));
                Assert.Equal(7, flash.LoadClientConfiguration().FrameDelay);
            }
            finally
            {
                File.WriteAllText("Config.xml", shipped);
                Directory.Delete("Client", true);
            }
        }
    }
}
