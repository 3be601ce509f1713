using System;
using System.IO;
using DiagnoseFramework;
using KLineCanProtocols.Tests;
using StandInEcu;
using Xunit;

namespace PelneBex.Tests
{
    /// <summary>
    /// The stand-in MicroCAN box (a socat link) serving the stand-in ECU of Data/ecu.xml, whose
    /// 1 MiB image each test makes. Flash keeps its state in static fields and the cable settings
    /// are environment variables, so the tests on it run one at a time (collection "Flash").
    /// </summary>
    public abstract class StandIns : IDisposable
    {
        protected const string Vin = "WP0ZZZ99ZTS392124";
        protected readonly string _folder = Path.Combine(Path.GetTempPath(), "flash-" + Guid.NewGuid().ToString("N"));
        private SerialLink _link;
        protected Ecu _ecu;
        protected byte[] _image;

        protected StandIns()
        {
            Directory.CreateDirectory(_folder);
            Flash.Flash.ProgressMessages.Clear();
            Flash.Flash.ErrorMessages.Clear();
            Flash.Flash.ProgressPercent = 0;
            Flash.Flash.CriticalError = Flash.Flash.ProcessComplete = Flash.Flash.CommInProcess = false;
            Flash.Flash.SearchingForCable = Flash.Flash.ProTuner = Flash.Flash.ComputerOnAcPower = false;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(MicroCAN2.Setting, null);
            Environment.SetEnvironmentVariable(Ecu.Setting, null);
            _link?.Dispose();
            Directory.Delete(_folder, true);
        }

        protected string Errors => string.Join("; ", Flash.Flash.ErrorMessages);

        // Data/ecu.xml with each (from, to) pair of edits made.
        protected string Unit(params string[] edits)
        {
            string unit = Path.Combine(_folder, "ecu.xml"), text = File.ReadAllText("Data/ecu.xml");
            for (int i = 0; i < edits.Length; i += 2)
            {
                text = text.Replace(edits[i], edits[i + 1]);
            }
            File.WriteAllText(unit, text);
            _image = new byte[0x100000];
            new Random(6).NextBytes(_image);
            File.WriteAllBytes(Path.Combine(_folder, "image.bin"), _image);
            return unit;
        }

        // The box serves the ECU at one end of the link; MicroCAN2 finds it at the other.
        protected void Link(params string[] edits)
        {
            _ecu = Ecu.Load(Unit(edits));
            _link = new SerialLink();
            _link.Serve(_ecu);
        }
    }
}
