using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DiagnoseFramework;
using MicroCanBox;
using StandInEcu;

namespace KLineCanProtocols.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair in a temporary folder: MicroCAN2's setting names the "host"
    /// end; the stand-in box, given a unit's description, serves the "box" end.
    /// </summary>
    internal sealed class SerialLink : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "microcan-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat;

        public SerialLink(string unit = null)
        {
            Directory.CreateDirectory(Folder);
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={HostEnd} pty,raw,echo=0,link={BoxEnd}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(HostEnd) && File.Exists(BoxEnd)); i++)
            {
                Thread.Sleep(20);
            }
            Environment.SetEnvironmentVariable(MicroCAN2.Setting, HostEnd);
            if (unit != null)
            {
                File.WriteAllText(Path.Combine(Folder, "unit.xml"), unit);
                Serve(Ecu.Load(Path.Combine(Folder, "unit.xml")));
            }
        }

        /// <summary>Starts the stand-in box on the "box" end, serving the given unit.</summary>
        public void Serve(Ecu unit)
        {
            new Thread(new Box(BoxEnd, unit).Run) { IsBackground = true }.Start();
        }

        public string HostEnd => Path.Combine(Folder, "host");
        public string BoxEnd => Path.Combine(Folder, "box");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(MicroCAN2.Setting, null);
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
