using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiagnoseFramework;

namespace Flash
{
    /// <summary>
    /// What the flash processes share: connecting, reading parameters and flash, and programming,
    /// each through standard diagnostic services sent over the cable. A subclass gives only its
    /// link (protocol and addresses), its flash window (start, and end not included, as in
    /// Flash.ValidateMemoryRange) and whether the ECU takes the UDS or the KWP2000 layout of the
    /// memory services. No seed/key algorithm can be worked out from the code, so no security
    /// access is sent: an ECU that demands it refuses the write.
    /// </summary>
    public abstract class FlashProcess : IFlashProcess
    {
        // The longest transfer block one cable message carries.
        private const int MaxBlock = 0xF0;

        // Parameters are records read and written by local identifier (KWP2000 21/3B) or by
        // identifier F1xx (UDS 22/2E).
        private static readonly string[] ParameterNames = { "VIN", "Software Number", "Prog Code" };
        private static readonly byte[] ParameterIds = { 0x90, 0x94, 0x99 };

        protected readonly IVehicleConnector vehicleConnector;
        protected readonly FlashReadData flashReadData;
        protected readonly FlashConfiguration flashConfig;
        private readonly ProtocolConfig protocolConfig;
        private readonly int memoryStart;
        private readonly int memoryEnd;
        private readonly bool uds;
        private int readStart;
        private int readLength;

        protected FlashProcess(IVehicleConnector vehicleConnector, FlashReadData flashReadData, FlashConfiguration flashConfig,
            ProtocolConfig protocolConfig, int memoryStart, int memoryEnd, bool uds)
        {
            this.vehicleConnector = vehicleConnector;
            this.flashReadData = flashReadData;
            this.flashConfig = flashConfig;
            this.protocolConfig = protocolConfig;
            this.memoryStart = memoryStart;
            this.memoryEnd = memoryEnd;
            this.uds = uds;
            protocolConfig.InterPacketTime = flashConfig.FrameDelay;
        }

        /// <summary>KWP2000 on the K-line at this address.</summary>
        protected static ProtocolConfig KLine(byte address)
        {
            return Link("KWP2000", address, 0, 0);
        }

        protected static ProtocolConfig Can(string protocol, ushort sourceCanId, ushort deviceCanId)
        {
            return Link(protocol, 0x11, sourceCanId, deviceCanId);
        }

        private static ProtocolConfig Link(string protocol, byte address, ushort sourceCanId, ushort deviceCanId)
        {
            return new ProtocolConfig
            {
                Protocol = protocol,
                BaudRate = 10400,
                InitAddress = address,
                MessageAddress = address,
                ToolAddress = 0xF1,
                SourceCanId = sourceCanId,
                DeviceCanId = deviceCanId,
                KLine = 1,
                InitType = "Fast"
            };
        }

        /// <summary>Opens the link as detection found it: 81 on the K-line, 10 89 on CAN.</summary>
        public bool Connect()
        {
            vehicleConnector.SetProtocolConfig(protocolConfig);
            var connect = new CommandContainer[1];
            connect[0].command = protocolConfig.Protocol == "KWP2000" ? new byte[] { 0x81 } : new byte[] { 0x10, 0x89 };
            return vehicleConnector.Initialize(connect);
        }

        public void ReadECUParameters()
        {
            var parameters = new List<EcuParameter>();
            for (int i = 0; i < ParameterNames.Length; i++)
            {
                string value = ReadParameter(ParameterIds[i]);
                if (value != null)
                {
                    parameters.Add(new EcuParameter { Description = ParameterNames[i], OriginalValue = value, PresentValue = value });
                }
            }
            flashReadData.ECUParameters = parameters;
            flashReadData.VIN = parameters.Where(p => p.Description == "VIN").Select(p => p.PresentValue).FirstOrDefault();
            flashReadData.ProgrammingCode = parameters.Where(p => p.Description == "Prog Code").Select(p => p.PresentValue).FirstOrDefault();
        }

        /// <summary>The ECU must still hold the original value of each parameter the read recorded.</summary>
        public bool ConfirmECUParameters(FlashReadData originalData)
        {
            foreach (EcuParameter param in originalData.ECUParameters)
            {
                int i = Array.IndexOf(ParameterNames, param.Description);
                if (i >= 0 && ReadParameter(ParameterIds[i]) != param.OriginalValue)
                {
                    Flash.ErrorMessages.Add(param.Description + " of the ECU does not match file");
                    return false;
                }
            }
            return true;
        }

        public double GetECUVoltage()
        {
            return vehicleConnector.CurrentVoltage();
        }

        /// <summary>
        /// Reads the ECU's flash window, or the custom range the user chose, in a programming
        /// session: requests the upload here; ReadECUFlashMemory takes the blocks.
        /// </summary>
        public bool PrepareReadFlash()
        {
            if (!flashReadData.CustomMemRange)
            {
                flashReadData.ReadMemStart = memoryStart.ToString("X6");
                flashReadData.ReadMemStop = memoryEnd.ToString("X6");
            }
            readStart = Convert.ToInt32(flashReadData.ReadMemStart, 16);
            readLength = Convert.ToInt32(flashReadData.ReadMemStop, 16) - readStart;
            return readLength > 0 && StartSession() && RequestTransfer(0x35, readStart, readLength) > 0;
        }

        public bool ReadECUFlashMemory()
        {
            var data = new byte[readLength];
            int header = uds ? 2 : 1;
            byte counter = 1;
            for (int done = 0; done < readLength; counter++)
            {
                byte[] reply = uds ? Request(0x36, counter) : Request(0x36);
                if (reply == null || reply.Length <= header)
                {
                    return false;
                }
                int count = Math.Min(reply.Length - header, readLength - done);
                Array.Copy(reply, header, data, done, count);
                done += count;
                Flash.ProgressPercent = 100.0 * done / readLength;
            }
            flashReadData.ReadData = data;
            return Request(0x37) != null;
        }

        public void ResetECU()
        {
            Request(0x11, 0x01);
        }

        public bool PrepareForWrite()
        {
            return StartSession();
        }

        // The programming session, for reading as for writing flash.
        private bool StartSession()
        {
            return Request(0x10, uds ? (byte)0x02 : (byte)0x85) != null;
        }

        /// <summary>
        /// A whole image fills the window; the 128 KiB map area (as Flash.ExtractMapME781T cuts it)
        /// is the window's tail. Any other length is refused before anything is written.
        /// </summary>
        public bool WriteFlash(byte[] data)
        {
            if (data.Length != memoryEnd - memoryStart && data.Length != 0x20000)
            {
                Flash.ErrorMessages.Add("File is not the correct size for the ECU");
                return false;
            }
            return WriteMemory(memoryEnd - data.Length, data) && WriteProgrammingCode();
        }

        /// <summary>
        /// Where a processor (mpc) file goes, and how the ECU takes it, cannot be worked out from
        /// the code: the data file already fills the window. So this write is refused.
        /// </summary>
        public bool WriteFlashWithProcessor(byte[] processorData, byte[] data)
        {
            Flash.ErrorMessages.Add("Processor (mpc) files are not supported");
            return false;
        }

        /// <summary>No PAF instruction can be carried out: the PAF layout is not known (FlashUtil).</summary>
        public bool WriteFlashByPAF(List<IPAFCommand> instructionList, int transferSize)
        {
            Flash.ErrorMessages.Add("PAF files are not supported");
            return false;
        }

        /// <summary>Writes each parameter whose present value differs from its original value.</summary>
        public bool WriteChanges(List<EcuParameter> changeParameters)
        {
            foreach (EcuParameter param in changeParameters.Where(p => p.PresentValue != p.OriginalValue))
            {
                int i = Array.IndexOf(ParameterNames, param.Description);
                if (i < 0 || !WriteParameter(ParameterIds[i], param.PresentValue))
                {
                    return false;
                }
            }
            return true;
        }

        // After programming, the ECU gets back the programming code read from it (or, in recovery,
        // the one from the client file).
        private bool WriteProgrammingCode()
        {
            return string.IsNullOrEmpty(flashReadData.ProgrammingCode) || WriteParameter(ParameterIds[2], flashReadData.ProgrammingCode);
        }

        // Erase, request download, transfer in blocks, exit.
        private bool WriteMemory(int address, byte[] data)
        {
            if (address < memoryStart || Request(Concat(uds ? new byte[] { 0x31, 0x01, 0xFF, 0x00, 0x44 } : new byte[] { 0x31, 0x02 },
                    Bytes(address, uds ? 4 : 3), Bytes(data.Length, uds ? 4 : 3))) == null)
            {
                return false;
            }
            int block = RequestTransfer(0x34, address, data.Length);
            byte counter = 1;
            for (int done = 0; done < data.Length; done += block, counter++)
            {
                var chunk = new byte[Math.Min(block, data.Length - done)];
                Array.Copy(data, done, chunk, 0, chunk.Length);
                if (block <= 0 || Request(Concat(uds ? new byte[] { 0x36, counter } : new byte[] { 0x36 }, chunk)) == null)
                {
                    return false;
                }
                Flash.ProgressPercent = 100.0 * (done + chunk.Length) / data.Length;
            }
            return Request(0x37) != null;
        }

        // 34 (download) or 35 (upload); gives the data bytes one 36 request may carry, 0 when refused.
        private int RequestTransfer(byte sid, int address, int length)
        {
            byte[] reply = uds
                ? Request(Concat(new byte[] { sid, 0x00, 0x44 }, Bytes(address, 4), Bytes(length, 4)))
                : Request(Concat(new byte[] { sid }, Bytes(address, 3), new byte[] { 0x00 }, Bytes(length, 3)));
            if (reply == null || reply.Length < 2)
            {
                return 0;
            }
            int maxLength = uds ? reply.Skip(2).Take(reply[1] >> 4).Aggregate(0, (n, b) => (n << 8) | b) - 2 : reply[1] - 1;
            return Math.Min(MaxBlock, maxLength);
        }

        private string ReadParameter(byte id)
        {
            byte[] reply = uds ? Request(0x22, 0xF1, id) : Request(0x21, id);
            return reply == null ? null : StringFunctions.BytesToAscii(reply.Skip(uds ? 3 : 2).ToArray()).Trim('\0', ' ');
        }

        private bool WriteParameter(byte id, string value)
        {
            return Request(Concat(uds ? new byte[] { 0x2E, 0xF1, id } : new byte[] { 0x3B, id }, Encoding.ASCII.GetBytes(value))) != null;
        }

        // The reply when it is positive (request service + 0x40), else null.
        private byte[] Request(params byte[] request)
        {
            byte[] reply = vehicleConnector.SendRead(request);
            return reply != null && reply.Length > 0 && reply[0] == request[0] + 0x40 ? reply : null;
        }

        private static byte[] Bytes(int value, int count)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(value >> (8 * (count - 1 - i)))).ToArray();
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
