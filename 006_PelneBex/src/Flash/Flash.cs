/*
 * Drives an engine control module through cable detection, engine-type detection, flash reads and
 * flash writes, and packs the results into encrypted client files. The constructor picks a vehicle
 * connector and a starting protocol. Detection then probes several protocols on one shared
 * control-module configuration and picks the IFlashProcess that every later connect, parameter
 * read, flash read, flash write and reset is forwarded to. A configuration must be loaded first,
 * because detection reads its frame delay and the read and write paths read its voltage rule.
 * Write paths take their buffers and write type from LoadClientTuneFile or PrepareFileData, and
 * report progress, errors and completion through static fields shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiagnoseFramework;
using System.IO.Ports;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using Flash;
using NLog;

namespace Flash
{
    /// <summary>
    /// Expected failures are reported by adding a message and setting the static flags below, not
    /// by throwing. Because those fields are static, every instance writes to the same lists, and
    /// nothing in this class clears them, so messages from earlier runs stay in place.
    /// </summary>
    public class Flash
    {
        /// <summary>
        /// Each step appends its text in order. Progress is reported only as text, and no code here
        /// updates ProgressPercent.
        /// </summary>
        public static List<string> ProgressMessages = new List<string>();
        /// <summary>
        /// Most failure paths add one message here before setting CriticalError. A failed
        /// PrepareReadFlash, or a failed PrepareForWrite in WriteBin, sets the flag without adding
        /// a message.
        /// </summary>
        public static List<string> ErrorMessages = new List<string>();
        public static double ProgressPercent = 0.0;
        /// <summary>
        /// Set by any failing step and never set back to false in this class, so one failure stays
        /// visible to later checks.
        /// </summary>
        public static bool CriticalError = false;
        /// <summary>
        /// Set at the end of successful runs and of some failures. Only ReadBin sets it back to
        /// false at its start.
        /// </summary>
        public static bool ProcessComplete = false;
        public static bool SearchingForCable = false;
        public static bool DetectedTampering = false;
        /// <summary>
        /// True while ReadParameters, ReadBin or WriteBin talk to the module. Every exit of those
        /// three methods after it is set clears it again. The client read and write paths leave it
        /// untouched.
        /// </summary>
        public static bool CommInProcess = false;
        /// <summary>
        /// Set to true only by PopulateCableInfoProTuner, and only when the attached cable reports
        /// product code "PT".
        /// </summary>
        public static bool ProTuner = false;
        /// <summary>
        /// Holds the result of the most recent CheckForACPower call.
        /// </summary>
        public static bool ComputerOnAcPower = false;
        /// <summary>
        /// Filled by LoadConfiguration, LoadConfigurationFile (and so LoadClientConfiguration) or
        /// SaveConfiguration. Detection reads FrameDelay from it and the read and write paths read
        /// RequireVoltage, so one of these must run before them.
        /// </summary>
        FlashConfiguration flashConfig;
        /// <summary>
        /// Chosen once in the constructor and used for every command afterwards.
        /// </summary>
        readonly IVehicleConnector ivehicleConnector;
        readonly DiagModel.Protocol.IIdentification iidentification;
        string strConfigFile;
        /// <summary>
        /// A single protocol configuration that the detection probes overwrite in turn (protocol,
        /// CAN ids, addresses, init command). After detection it holds whatever the last probe set,
        /// and that is the setting last pushed to the connector.
        /// </summary>
        readonly IControlModule icontrolModule;
        /// <summary>
        /// Set only by InitFlashInterface. Connect, parameter reads, flash reads and writes, resets
        /// and voltage reads all go through it.
        /// </summary>
        IFlashProcess iflashProcess;
        FlashReadData flashReadData;
        FlashClientTune flashClientTune;
        FlashLicenseInfo flashLicenseInfo;
        /// <summary>
        /// Numeric engine type found by detection. 0 means nothing was recognised. -1 is a separate
        /// result that InitFlashInterface maps to the same process type as 1 and 11.
        /// </summary>
        int dmeid;
        CableInfo cableInfo;
        /// <summary>
        /// Commands parsed from both PAF files, kept in the order they are written. Each
        /// PrepareFileData call that gets past its changes-only checks builds a new list.
        /// </summary>
        List<IPAFCommand> instructionList;
        /// <summary>
        /// Adds up the offsets reported for the PAF files of the last PrepareFileData.
        /// </summary>
        int transferSize = 0;
        /// <summary>
        /// The processor file and the image for an Mpc write. The image is also the whole payload
        /// for Bin and Map writes. PrepareFileData replaces these buffers but never clears them.
        /// </summary>
        byte[] fileDataMpc;
        byte[] fileDataBin;
        /// <summary>
        /// Chooses the branch in the write methods. ChangesOnly skips the flash block entirely.
        /// None enters programming mode and then falls to the switch's default, which returns
        /// false.
        /// </summary>
        WriteType writeType;
        /// <summary>
        /// When true, the write paths call WriteChanges after any flash write.
        /// </summary>
        bool writeChangeParams = false;
        /// <summary>
        /// The parameter list from the loaded client file's original read data. WriteClientFile and
        /// the recovery path write these values back.
        /// </summary>
        List<EcuParameter> changeParameters;
        /// <summary>
        /// Gate for WriteBin. It is set only by PrepareFileData or through the public property.
        /// </summary>
        private bool dataPrepared = false;
        // The DES key (and IV) of the client files (.trx, tune and change files).
        private const string ClientFileKey = "Qx7mT2vb";

        /// <summary>
        /// Text form of the detected engine type. DetectEngineType also copies it into
        /// FlashReadData.ModuleId.
        /// </summary>
        public string DMEType = string.Empty;

        public bool DataPrepared
        {
            get { return dataPrepared; }
            set { dataPrepared = value; }
        }
        #region Properties

        public FlashReadData FlashReadData
        {
            get { return this.flashReadData; }
            set { this.flashReadData = value; }
        }
       
        #endregion
        /// <summary>
        /// Tries the first connector type and switches to the VCI connector only when the first
        /// reports no device (an empty string). It then builds a UDS configuration, pushes it to
        /// the connector and stores the read data that detection will fill.
        /// </summary>
        public Flash(FlashReadData flashReadData)
        {
            ivehicleConnector = new MicroCAN2();
            if (ivehicleConnector.IsDevicePresent().Length <= 0) // No MicroCAN cable is present, check if VCI cable is present
            {
                ivehicleConnector = new VciNet.Vci();
                if (ivehicleConnector.IsDevicePresent().Length > 0) //If VCI is present go to bootloader
                {
                    ivehicleConnector.IsInBootloader();
                }
            }
            // These starting CAN ids, 0x5F0 and 0x6F0, are the same ones the first UDS probe sets,
            // so the connector starts out configured for that probe.
            icontrolModule = new ControlModule()
            {
                ModuleID = "None",
                ProtocolConfig = new ProtocolConfig()
                {
                    Protocol = "UDS",
                    BaudRate = 10400,
                    InitAddress = 0x11,
                    MessageAddress = 0x11,
                    ToolAddress = 0xF1,
                    SourceCanId = 0x5F0,
                    DeviceCanId = 0x6F0,
                    KLine = 1,
                    InterByteTime = 0,
                    InterPacketTime = 3,
                    InitType = "Fast"
                }
            };
            // Pushes the configuration before any traffic. Later changes to
            // icontrolModule.ProtocolConfig only take effect when SetProtocolConfig is called
            // again.
            ivehicleConnector.SetProtocolConfig(icontrolModule.ProtocolConfig);
            iidentification = new DiagModel.Protocol.ProcessIdentification(icontrolModule, ivehicleConnector);
            this.FlashReadData = flashReadData;
        }
        public void ReadSettings()
        {
        }
        #region "ExternalInformation"
        [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
        private static extern bool GetSystemPowerStatus(SystemPowerStatus systemPowerStatus);
        /// <summary>
        /// Queries the Windows power status through Kernel32. Any line status other than Online,
        /// including Offline and Unknown, counts as battery. The result goes into the static flag
        /// as well as the return value.
        /// </summary>
        public bool CheckForACPower()
        {
            SystemPowerStatus sysPower = new SystemPowerStatus();
            GetSystemPowerStatus(sysPower);
            if (sysPower._ACLineStatus != ACLineStatus.Online)
            {
                Flash.ComputerOnAcPower = false;
                return false;
            }
            Flash.ComputerOnAcPower = true;
            return true;

        }
        /// <summary>
        /// Blocks in WaitForCable until a device answers, then accepts the cable only when it is
        /// validated and its product code is "PT". Both results set ProcessComplete.
        /// </summary>
        public bool PopulateCableInfoProTuner(CableInfo cableInfo)
        {
            Flash.SearchingForCable = true;
            this.WaitForCable(cableInfo);
            CheckForACPower();
            // The single & evaluates both operands. Both must hold for the cable to be accepted.
            if (cableInfo.Validated & cableInfo.ProductCode == "PT")
            {
                Flash.ProTuner = true;
                Flash.ProcessComplete = true;
                Flash.SearchingForCable = false;
                return true;
            }
            else
            {

                Flash.ErrorMessages.Add("Interface cable attached is not valid for this software");
                Flash.CriticalError = true;
                Flash.ProcessComplete = true;
                return false;
            }
        }
        /// <summary>
        /// Probes the connector once and does not wait. It returns true whenever any device
        /// answers, even an invalid one, so a caller that cares must read cableInfo.Validated.
        /// </summary>
        public bool PopulateCableInfo(CableInfo cableInfo)
        {
            Flash.SearchingForCable = true;
            Flash.ProgressMessages.Add("Checking for interface cable");
            this.cableInfo = cableInfo;
            // An empty string means no device. Any other text is stored as the product code.
            string cableType = ivehicleConnector.IsDevicePresent();

            if (cableType.Length != 0)
            {
                cableInfo.Type = "K2CP";
                cableInfo.ProductCode = cableType;
                Flash.ProgressMessages.Add("Validating cable");
                cableInfo.Validated = ivehicleConnector.IsValid();
                cableInfo.FirmwareVersion = ivehicleConnector.ReportFirmwareVersion();
                Flash.ProgressMessages.Add("Checking serial number");
                cableInfo.SerialNumber = ivehicleConnector.ReportSerialNumber();
                // Long serial numbers are cut down to their last six characters using the same
                // Right helper used for file extensions. A serial of six characters or fewer is
                // kept whole.
                if (cableInfo.SerialNumber.Length > 6) cableInfo.SerialNumber = StringFunctions.Right(cableInfo.SerialNumber, 6);
                cableInfo.PoweredOn = ivehicleConnector.ReportExternalPowerStatus();

                Flash.SearchingForCable = false;
                return true;
            }
            else
            {

                Flash.ErrorMessages.Add("Interface cable not found, plug in cable and restart the software");
                Flash.CriticalError = true;
                return false;
            }
        }
        /// <summary>
        /// Only ever returns true. It loops until a device answers, adding a progress message and
        /// sleeping 2 seconds on each miss. For example, 30 seconds without a cable adds 15
        /// identical messages.
        /// </summary>
        public bool WaitForCable(CableInfo cableInfo)
        {
            bool cableFound = false;
            do
            {
                this.cableInfo = cableInfo;
                string cableType = ivehicleConnector.IsDevicePresent();

                if (cableType.Length != 0)
                {
                    cableInfo.Type = "K2CP";
                    cableInfo.ProductCode = cableType;
                    cableInfo.Validated = ivehicleConnector.IsValid();
                    cableInfo.FirmwareVersion = ivehicleConnector.ReportFirmwareVersion();
                    cableInfo.SerialNumber = ivehicleConnector.ReportSerialNumber();
                    if (cableInfo.SerialNumber.Length > 6) cableInfo.SerialNumber = StringFunctions.Right(cableInfo.SerialNumber, 6);
                    cableInfo.PoweredOn = ivehicleConnector.ReportExternalPowerStatus();
                    cableFound = true;
                }
                else
                {
                    Flash.ProgressMessages.Add("There is no interface plugged in");
                    Thread.Sleep(2000);
                }
            }
            while (!cableFound);
            return true;
        }

        /// <summary>
        /// Checks that a hex start and stop address both fall inside the inclusive limits chosen by
        /// the moduleId argument. FlashReadData and its ModuleId are only checked for null; their
        /// value does not select the limits.
        /// </summary>
        public bool ValidateMemoryRange(string startAddress, string stopAddress, string moduleId)
        {
            if (this.FlashReadData == null) return false;
            if (this.FlashReadData.ModuleId == null) return false;
            try
            {
                // Both addresses are parsed as base-16 text. A value such as "80000G" throws a
                // FormatException, and the catch turns that into false.
                int memoryStart = Convert.ToInt32(startAddress, 16);
                int memoryStop = Convert.ToInt32(stopAddress, 16);
                int highLimit = 0;
                int lowLimit = 0;
                // A module ID that matches no case keeps both limits at 0, so only a range with
                // start 0 and stop 0 passes.
                switch (moduleId)
                {
                    case "ME522":
                        lowLimit = 0x608000;
                        highLimit = 0x60C0FF;
                        break;
                    case "ME72":
                        lowLimit = 0x800000;
                        highLimit = 0x87FFFF;
                        break;
                    case "ME78T":
                    case "ME781":
                    case "ME78":
                        lowLimit = 0x800000;
                        highLimit = 0x8FFFFF;
                        break;
                    case "ME781T":
                    case "ME782":
                    case "ME711":
                        lowLimit = 0x800000;
                        highLimit = 0x900000;
                        break;
                    case "SDI4":
                    case "SDI3":
                        lowLimit = 0x000000;
                        highLimit = 0x200000;
                        break;
                }
                // Both ends are inclusive. With limits 0x800000 to 0x87FFFF, start "800000" with
                // stop "87FFFF" passes, but stop "880000" fails.
                if (memoryStart >= lowLimit && memoryStart <= highLimit)
                    if (memoryStop >= lowLimit && memoryStop <= highLimit)
                        return true;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Runs cable check, power check and detection, then connects, reads the module's
        /// parameters and reads its voltage without checking it. Detection here creates the flash
        /// process that ReadBin and WriteChanges later rely on.
        /// </summary>
        public bool ReadParameters()
        {
            CommInProcess = true;
            // The private overload. Unlike the public one, it also checks power and runs engine
            // detection.
            if (!this.PopulateCableInfo())
            {
                Flash.ProcessComplete = true;
                CommInProcess = false;
                return false;
            }

            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                ProcessComplete = true;
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("Connected to control module");

            ReadECUParameters();
            ProgressMessages.Add("ECU parameters have been read");
            this.GetECUVoltage();
            ProcessComplete = true;
            CommInProcess = false;
            return true;
        }
        /// <summary>
        /// Needs iflashProcess from an earlier engine detection. The process result is what gets
        /// returned.
        /// </summary>
        public bool WriteChanges(List<EcuParameter> changeParameters)
        {
            // Connects again on every call, so this works after a ResetECU in the write paths.
            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                return false;
            }

            bool result = this.iflashProcess.WriteChanges(changeParameters);
            if (result)
                ProgressMessages.Add("Write changes completed successfully");
            else
            {
                ErrorMessages.Add("Failed to write changes");
                CriticalError = true;
            }
            // ProcessComplete is set whether or not the write succeeded. CommInProcess is left as
            // the caller set it.
            ProcessComplete = true;

            return result;
        }
        /// <summary>
        /// Needs a flash process from an earlier detection, for example from ReadParameters,
        /// because unlike ReadClient it does not detect the engine itself. After reading, it writes
        /// the image (or the map window) to outputPath and an information file beside it.
        /// </summary>
        public bool ReadBin(string outputPath)
        {
            ProcessComplete = false;
            CommInProcess = true;

            this.DisableFans997();

            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("Connected to control module");

            ReadECUParameters();
            ProgressMessages.Add("ECU parameters have been read");
            double ecuVolts = this.GetECUVoltage();

            // With RequireVoltage on, a reading below 12.0, such as 11.9, stops the run before the
            // module is put into read mode.
            if (flashConfig.RequireVoltage && ecuVolts < 12.0)
            {
                ErrorMessages.Add("Voltage is " + Calcs.RoundOff(ecuVolts, 2) + " volts, at least 12 volts is required");
                CriticalError = true;
                CommInProcess = false;
                return false;
            }

            // A failure here sets CriticalError without adding its own error message in this
            // method.
            if (!this.PrepareReadFlash())
            {
                CriticalError = true;
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("Preparing to read flash");

            if (!this.ReadECUFlashMemory())
            {
                CriticalError = true;
                CommInProcess = false;
                return false;
            }
            ProgressMessages.Add("Flash memory has been read");

            // The module is reset before the files are written, so an exception while saving still
            // leaves the module reset.
            this.ResetECU();
            ProgressMessages.Add("ECU Reset complete");
            SaveBinaryFile(outputPath);
            this.WriteInfoFile(outputPath, FlashReadData);

            ProgressMessages.Add("Binary file has been created successfully");
            ProcessComplete = true;
            CommInProcess = false;
            return true;
        }

        /// <summary>
        /// Only a path ending in lowercase "map" gets the 131072-byte map window. Any other name,
        /// including one ending in "MAP", gets the full read image.
        /// </summary>
        private void SaveBinaryFile(string exportPath)
        {
            File.WriteAllBytes(exportPath, StringFunctions.Right(exportPath, 3) == "map" ? this.ExtractMapME781T() : this.FlashReadData.ReadData);
        }
        public void WriteInfoFile(string fileName, FlashReadData readData)
        {
            // GetEntryAssembly can return null when there is no managed entry point. The executing
            // assembly's version is used then.
            System.Version version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

            System.IO.FileInfo fi = new System.IO.FileInfo(fileName);

            System.Text.StringBuilder fileContent = new System.Text.StringBuilder();
            fileContent.AppendLine("Tools-4-Tuners Professional Tuner Information File " + version.ToString());
            fileContent.AppendLine();
            fileContent.AppendLine("Date Read: " + DateTime.Now.ToString());
            fileContent.AppendLine("Output file: " + fi.Name);
            fileContent.AppendLine("Module Type: " + readData.ModuleId);
            if (readData.CustomMemRange)
                fileContent.AppendLine("Custom memory range was used");
            fileContent.AppendLine("Memory read range  from: " + readData.ReadMemStart + " to " + readData.ReadMemStop);
            fileContent.AppendLine("ECU Information");
            foreach (EcuParameter param in readData.ECUParameters)
            {
                // Descriptions are padded to 22 characters so the values line up. Longer
                // descriptions are not shortened and push their value to the right.
                fileContent.AppendLine(param.Description.PadRight(22) + "    " + param.PresentValue);
            }

            // The suffix is appended to the full name, so "out.bin" produces "out.bin.txt".
            File.WriteAllText(fileName + ".txt", fileContent.ToString());
        }

        /// <summary>
        /// Same sequence as ReadBin, but it runs detection itself and stores the result as an
        /// encrypted serialized FlashReadData instead of a binary file. It does not touch
        /// CommInProcess.
        /// </summary>
        public bool ReadClient(FlashReadData flashData)
        {
            // Stored before detection, so DetectEngineType writes ModuleId into this object and
            // the flash process is created with it.
            this.FlashReadData = flashData;

            if (!this.PopulateCableInfo())
            {
                return false;
            }

            this.DisableFans997();

            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                return false;
            }

            ProgressMessages.Add("Connected to control module");

            ReadECUParameters();
            ProgressMessages.Add("ECU parameters have been read");
            double ecuVolts = this.GetECUVoltage();

            if (flashConfig.RequireVoltage && ecuVolts < 12.0)
            {
                ErrorMessages.Add("Voltage is " + Calcs.RoundOff(ecuVolts, 2) + " volts, at least 12 volts is required");
                CriticalError = true;
                return false;
            }

            if (!this.PrepareReadFlash())
            {
                CriticalError = true;
                return false;
            }

            ProgressMessages.Add("Preparing to read flash");

            if (!this.ReadECUFlashMemory())
            {
                CriticalError = true;
                return false;
            }
            ProgressMessages.Add("Flash memory has been read");

            this.ResetECU();
            ProgressMessages.Add("ECU Reset complete");

            // Writes OutputPath\VIN.trx. The plain .tr file is deleted unless a debugger is
            // attached.
            CreateClientTuneFile();
            ProgressMessages.Add("Data file has been created successfully");
            ProcessComplete = true;
            return true;
        }

        /// <summary>
        /// Needs LoadClientTuneFile to have run, because it reads flashClientTune, writeType, the
        /// data buffers and changeParameters. Checks run in this order: AC power, cable and
        /// detection, connection, voltage, then either the recovery path or a parameter read with a
        /// VIN check before writing.
        /// </summary>
        public bool WriteClientFile()
        {
            // The AC power check comes first, before any contact with the cable or module.
            if (!CheckForACPower())
            {
                ErrorMessages.Add("Computer is not on AC power, this could cause problems reading and writing ECU's.");
                CriticalError = true;
                return false;
            }
            int alarm = flashClientTune.ValidateVINatAlarm ? 1 : 0;
            if (!this.PopulateCableInfo()) return false;
            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                return false;
            }

            ProgressMessages.Add("Connected to control module");
            DisableFans997();
            double ecuVolts = this.GetECUVoltage();

            // The voltage rule comes from the client file's RequireBatteryCharger, not from
            // flashConfig. The recovery module ID is exempt from it.
            if (flashClientTune.RequireBatteryCharger && ecuVolts < 12.0 && this.FlashReadData.ModuleId != "ME781TRecovery")
            {
                ErrorMessages.Add("Voltage is " + Calcs.RoundOff(ecuVolts, 2) + " volts, at least 12 volts is required");
                CriticalError = true;
                return false;
            }

            // The recovery module ID returns here, before parameters are read and before the VIN
            // check.
            if (this.FlashReadData.ModuleId == "ME781TRecovery")
            {
                ProgressMessages.Add("Starting recovery mode");
                return DoSiemensRecovery();
            }
            ReadECUParameters();

            ProgressMessages.Add("ECU parameters have been read");



            // A VIN mismatch adds its own message. A failed ConfirmECUParameters adds none here,
            // but both set CriticalError.
            if (!this.VerifyParameterVIN())
            {
                CriticalError = true;
                return false;
            }

            // A changes-only client file skips programming mode entirely and goes straight to the
            // parameter write below.
            if (writeType != WriteType.ChangesOnly)
            {
                bool result;

                if (this.PrepareForWrite())
                {
                    ProgressMessages.Add("Preparing to write flash");
                    // Bin and Map both go through WriteFlash with fileDataBin. Mpc passes the
                    // processor file first, and PAF uses the prepared instruction list and
                    // transferSize.
                    switch (writeType)
                    {
                        case WriteType.Bin:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        case WriteType.Mpc:
                            result = this.WriteMPCFile(fileDataMpc, fileDataBin);
                            break;
                        case WriteType.PAF:
                            result = this.WritePAFFile(instructionList);
                            break;
                        case WriteType.Map:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        default:
                            result = false;
                            break;
                    }
                    if (result)
                    {
                        ProgressMessages.Add("Flash memory has been written");
                        this.ResetECU();

                        // Waits three seconds after the reset, before WriteChanges reconnects or
                        // the run ends.
                        System.Threading.Thread.Sleep(3000);
                    }
                    else
                    {
                        ErrorMessages.Add("Failed to write flash");
                        CriticalError = true;
                        return false;
                    }
                }
                else
                {
                    ErrorMessages.Add("Could not start programming mode");
                    CriticalError = true;
                    return false;
                }

            }
            // The && means WriteChanges runs only when the flag is set. It connects again and sets
            // ProcessComplete and any error itself.
            if (writeChangeParams && !this.WriteChanges(changeParameters))
                return false;

            ProgressMessages.Add("Programming has been completed successfully, turn car off then on again before starting.");

            ProcessComplete = true;
            return true;
        }

        /// <summary>
        /// Writes to a module in the recovery state using the same branches as WriteClientFile, but
        /// without reading parameters or checking the VIN. The programming code is copied from the
        /// client file's original read data, which LoadClientTuneFile fills from its "Prog Code"
        /// parameter, because nothing is read from the module here.
        /// </summary>
        private bool DoSiemensRecovery()
        {
            flashReadData.ProgrammingCode = this.flashClientTune.OrigFlashReadData.ProgrammingCode;
            if (writeType != WriteType.ChangesOnly)
            {
                bool result;

                if (this.PrepareForWrite())
                {
                    ProgressMessages.Add("Preparing to write flash");
                    switch (writeType)
                    {
                        case WriteType.Bin:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        case WriteType.Mpc:
                            result = this.WriteMPCFile(fileDataMpc, fileDataBin);
                            break;
                        case WriteType.PAF:
                            result = this.WritePAFFile(instructionList);
                            break;
                        case WriteType.Map:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        default:
                            result = false;
                            break;
                    }
                    if (result)
                    {
                        ProgressMessages.Add("Flash memory has been written");
                        this.ResetECU();

                        System.Threading.Thread.Sleep(3000);
                    }
                    else
                    {
                        ErrorMessages.Add("Failed to write flash");
                        CriticalError = true;
                        return false;
                    }
                }
                else
                {
                    ErrorMessages.Add("Could not start programming mode");
                    CriticalError = true;
                    return false;
                }

            }
            if (writeChangeParams && !this.WriteChanges(changeParameters))
                return false;

            ProgressMessages.Add("Programming has been completed successfully, turn car off then on again before starting.");

            ProcessComplete = true;
            return true;
        }
        /// <summary>
        /// Returns true at the first parameter whose present value differs from its original value.
        /// An empty list returns false.
        /// </summary>
        public bool CheckForChanges(FlashReadData currentFlashData)
        {
            foreach (EcuParameter param in currentFlashData.ECUParameters)
            {
                if (param.OriginalValue != param.PresentValue)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Writes data set up by PrepareFileData to the module found by an earlier detection. It
        /// returns false at once, without setting any flag or message, when no data has been
        /// prepared.
        /// </summary>
        public bool WriteBin(FlashReadData currentFlashData)
        {
            if (!dataPrepared) return false;
            CommInProcess = true;

            if (!this.ConnectToControlModule())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("Connected to control module");

            DisableFans997();
            double ecuVolts = this.GetECUVoltage();

            if (flashConfig.RequireVoltage && ecuVolts < 12.0)
            {
                ErrorMessages.Add("Voltage is " + Calcs.RoundOff(ecuVolts, 2) + " volts, at least 12 volts is required");
                CriticalError = true;
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("ECU parameters have been read");

            if (writeType != WriteType.ChangesOnly)
            {
                bool result;

                if (this.PrepareForWrite())
                {
                    ProgressMessages.Add("Preparing to write flash");
                    switch (writeType)
                    {
                        case WriteType.Bin:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        case WriteType.Mpc:
                            result = this.WriteMPCFile(fileDataMpc, fileDataBin);
                            break;
                        case WriteType.PAF:
                            result = this.WritePAFFile(instructionList);
                            break;
                        case WriteType.Map:
                            result = this.WriteBinaryFile(fileDataBin);
                            break;
                        default:
                            result = false;
                            break;
                    }
                    if (result)
                    {
                        ProgressMessages.Add("Flash memory has been written");
                        this.ResetECU();

                        System.Threading.Thread.Sleep(3000);
                    }
                    else
                    {
                        ErrorMessages.Add("Failed to write flash");
                        CriticalError = true;
                        CommInProcess = false;
                        return false;
                    }
                }
                else
                {
                    CriticalError = true;
                    CommInProcess = false;
                    return false;
                }

            }
            // Writes the caller's parameter list, not the changeParameters from a loaded client
            // file.
            if (writeChangeParams && !this.WriteChanges(currentFlashData.ECUParameters))
            {
                CommInProcess = false;
                return false;
            }

            ProgressMessages.Add("Programming has been completed successfully, turn car off then on again before starting.");

            ProcessComplete = true;
            CommInProcess = false;
            return true;
        }
        /// <summary>
        /// Files ending in paf, daf, mpc or org (any case) pass without being read. Any other file
        /// is read whole, checked against the size rule for the current ModuleId, checksum-checked
        /// for the two module IDs named below, and size-checked as a map file when it ends in
        /// "map".
        /// </summary>
        private bool ValidateFileSize(string fileName)
        {
            // The | operator evaluates all four comparisons. The extension test is
            // case-insensitive because of ToLower.
            if (StringFunctions.Right(fileName.ToLower(), 3) == "paf" | StringFunctions.Right(fileName.ToLower(), 3) == "daf" |
                StringFunctions.Right(fileName.ToLower(), 3) == "mpc" | StringFunctions.Right(fileName.ToLower(), 3) == "org")
            {
                return true;
            }
            byte[] fileData = File.ReadAllBytes(fileName);
            if (!FlashUtil.ValidateFileSize(fileData.Length, this.FlashReadData.ModuleId))
            {
                ErrorMessages.Add("File is not the correct size for the ECU");
                CriticalError = true;
                return false;
            }
            if ((this.FlashReadData.ModuleId == "SDI3" | this.FlashReadData.ModuleId == "SDI4"))
            {
                if (!new FlashChecksumSiemens().CheckSDIChecksums(fileData))
                {
                    ErrorMessages.Add("File contains incorrect checksums");
                    CriticalError = true;
                    return false;
                }
            }

            // A map file for ME782/ME781T must be exactly 131072 bytes, the same size that
            // ExtractMapME781T produces.
            if ((this.FlashReadData.ModuleId == "ME782" | this.FlashReadData.ModuleId == "ME781T") & (StringFunctions.Right(fileName.ToLower(), 3) == "map"))
            {
                if (fileData.Length != 131072)
                {
                    ErrorMessages.Add("File is not the correct size for the ECU");
                    CriticalError = true;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each step depends on the one before it: power is only asked about once a cable answers,
        /// and detection only runs on a powered cable. Each failure adds its own message and sets
        /// CriticalError.
        /// </summary>
        private bool PopulateCableInfo()
        {
            if (!this.CheckForCable())
            {
                ErrorMessages.Add("Could not find interface cable");
                CriticalError = true;
                return false;
            }
            ProgressMessages.Add("Cable is present");

            if (!this.CheckForPower())
            {
                ErrorMessages.Add("Cable is not powered, make sure key is ON");
                CriticalError = true;
                return false;
            }
            ProgressMessages.Add("Cable is powered on");

            if (!this.DetectEngineType())
            {
                ErrorMessages.Add("Could not connect to the engine control module");
                CriticalError = true;
                return false;
            }
            ProgressMessages.Add("ECU type: " + DMEType + " Detected");

            return true;
        }
        private bool CheckForCable()
        {
            // Requires more than one character. The public cable methods accept any non-empty
            // answer.
            if (ivehicleConnector.IsDevicePresent().Length > 1) return true;
            return false;

        }
        private bool CheckForPower()
        {
            return ivehicleConnector.ReportExternalPowerStatus();
        }

        /// <summary>
        /// Runs the detection chain, then maps the result to a flash process. ModuleId is written
        /// before the zero check, so even a failed detection overwrites it with the text for 0.
        /// </summary>
        private bool DetectEngineType()
        {
            dmeid = DeterminePorscheEngineType();
            DMEType = FlashUtil.ConvertDmeidToDMEType(dmeid);
            FlashReadData.ModuleId = DMEType;

            if (dmeid == 0) return false; //Unsupported ECU or invalid response
            InitFlashInterface(dmeid);
            // False also covers types 5 and 6 and any unlisted number, because InitFlashInterface
            // leaves no process for them.
            return iflashProcess != null;
        }
        /// <summary>
        /// Tries the UDS probe, then the UDS2 probe, then KWP2000 at address 0x11, and finally a
        /// bare KWP2000 connect at address 0x10. The first positive result wins. Each probe
        /// overwrites the shared configuration, so the connector ends up set for the last one
        /// tried.
        /// </summary>
        public int DeterminePorscheEngineType()
        {
            int returnValue = DetermineUDSEngineType();

            if (returnValue > 0)
                return returnValue;
            returnValue = DetermineUDS2EngineType();

            if (returnValue > 0)
                return returnValue;

            byte[] cmdDetermine = { 0x1A, 0x9B };
            icontrolModule.ProtocolConfig.Protocol = "KWP2000";
            icontrolModule.ProtocolConfig.MessageAddress = 0x11;
            icontrolModule.ProtocolConfig.ToolAddress = 0xF1;
            icontrolModule.ProtocolConfig.InitType = "Fast";
            icontrolModule.CommandConnect = new CommandContainer[1];
            // The connect command is this single byte, kept in CommandConnect and reused for the
            // 0x10 attempt.
            icontrolModule.CommandConnect[0].command = new byte[] { 0x81 };
            ivehicleConnector.SetProtocolConfig(icontrolModule.ProtocolConfig);
            if (ivehicleConnector.Initialize(icontrolModule.CommandConnect))
            {
                string verBytes = StringFunctions.BytesToAscii(ivehicleConnector.SendRead(cmdDetermine));
                // A reply of fewer than 8 characters returns 0 at once, without trying address
                // 0x10.
                if (verBytes.Length < 8) return 0;
                // The three characters at positions 5 to 7 of the ASCII reply choose the type. For
                // example, a reply with "157" there returns 7. A reply with no match falls through
                // to the address 0x10 attempt.
                switch (verBytes.Substring(5, 3))
                {
                    case "S3.":
                        return 5;
                    case "154":
                    case "155":
                        return 6;
                    case "157":
                        return 7;
                    case "161":
                        return 8;
                    case "156":
                        return 3;
                    case "190":
                    case "191":
                        return 9;
                    case "193":
                        return -1;

                    default:
                        break;
                }
            }

            // Reached when the 0x11 connect failed or its reply matched no case. Any successful
            // connect at 0x10 counts as type 10. Otherwise detection returns 0.
            icontrolModule.ProtocolConfig.MessageAddress = 0x10;
            return ivehicleConnector.Initialize(icontrolModule.CommandConnect) ? 10 : 0;
        }
        /// <summary>
        /// Switches to UDS2 on CAN ids 0x7E0 and 0x7E8, using the configured frame delay. After the
        /// 2-byte header is removed, a reply longer than 9 characters is decided by its first three
        /// characters. Any other outcome returns 0.
        /// </summary>
        private int DetermineUDS2EngineType()
        {
            int returnValue = 0;
            icontrolModule.ProtocolConfig.Protocol = "UDS2";
            icontrolModule.ProtocolConfig.DeviceCanId = 0x7E8;
            icontrolModule.ProtocolConfig.SourceCanId = 0x7E0;
            icontrolModule.ProtocolConfig.InterPacketTime = flashConfig.FrameDelay;
            ivehicleConnector.SetProtocolConfig(icontrolModule.ProtocolConfig);

            byte[] cmdDetermine = { 0x1A, 0x9B };
            byte[] cmdSession = { 0x10, 0x89 };
            CommandContainer[] initializationCommand = new CommandContainer[1];
            initializationCommand[0].command = cmdSession;
            if (ivehicleConnector.Initialize(initializationCommand))
            {
                string responseString = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(ivehicleConnector.SendRead(cmdDetermine)));
                if (responseString.Length > 9)
                {
                    if (responseString.Substring(0, 3) == "991")
                        return 14;
                    if (responseString.Substring(0, 3) == "970")
                        return 12;
                }
            }

            return returnValue;
        }
        /// <summary>
        /// Opens a session on CAN ids 0x5F0 and 0x6F0. A reply starting "0041" is decided by its
        /// ninth character (B gives 1, C gives 11). Otherwise a second query is sent, and if the
        /// connect itself fails, the method falls back to CAN ids 0x40 and 0x60.
        /// </summary>
        private int DetermineUDSEngineType()
        {
            int returnValue = 0;
            icontrolModule.ProtocolConfig.Protocol = "UDS";
            icontrolModule.ProtocolConfig.DeviceCanId = 0x6F0;
            icontrolModule.ProtocolConfig.SourceCanId = 0x5F0;
            icontrolModule.ProtocolConfig.InterPacketTime = flashConfig.FrameDelay;
            ivehicleConnector.SetProtocolConfig(icontrolModule.ProtocolConfig);

            byte[] cmdDetermine = { 0x1A, 0x9B };
            byte[] cmdSession = { 0x10, 0x89 };
            CommandContainer[] initializationCommand = new CommandContainer[1];
            initializationCommand[0].command = cmdSession;
            if (ivehicleConnector.Initialize(initializationCommand))
            {
                string responseString = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(ivehicleConnector.SendRead(cmdDetermine)));
                if (responseString.Length > 9 && responseString.Substring(0, 4) == "0041")
                {
                    if (responseString.Substring(8, 1) == "B")
                        return 1;
                    if (responseString.Substring(8, 1) == "C")
                        return 11;
                }
                //Check 9A4.91 Response
                cmdDetermine[1] = 0x91;
                // The same array is reused with its second byte changed. Any reply longer than 3
                // characters is classified: a "997" prefix gives 2, anything else gives 3.
                string responseString9A491 = StringFunctions.BytesToAscii(StringFunctions.RemoveResponseHeader2Byte(ivehicleConnector.SendRead(cmdDetermine)));
                if (responseString9A491.Length > 3)
                    return responseString9A491.Substring(0, 3) == "997" ? 2 : 3;

            }
            // Reached only when the first connect failed or the second reply was too short. A
            // successful connect on these ids counts as type 4 without sending any query.
            icontrolModule.ProtocolConfig.DeviceCanId = 0x60;
            icontrolModule.ProtocolConfig.SourceCanId = 0x40;
            ivehicleConnector.SetProtocolConfig(icontrolModule.ProtocolConfig);
            if (ivehicleConnector.Initialize(initializationCommand))
                return 4;
            return returnValue;
        }

        /// <summary>
        /// Maps the numeric engine type to its flash process. Types 5 and 6 only add a message. For
        /// those, and for any unlisted number, iflashProcess is left empty.
        /// </summary>
        private void InitFlashInterface(int dmeId)
        {
            // Cleared first, so a detection that finds nothing does not leave a process from an
            // earlier run.
            iflashProcess = null;
            switch (dmeId)
            {
                case -1:
                    iflashProcess = new FlashProcessME781T(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 1:
                    iflashProcess = new FlashProcessME781T(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 2:
                    iflashProcess = new FlashProcessSDI3(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 3:
                    iflashProcess = new FlashProcessME78(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 4:
                    iflashProcess = new FlashProcessSDI3(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 5:
                    Flash.ProgressMessages.Add("The MS31 connected is not supported");
                    break;
                case 6:
                    Flash.ProgressMessages.Add("The ME522 connected is not supported");
                    break;
                case 7:
                    iflashProcess = new FlashProcessME72(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 8:
                    iflashProcess = new FlashProcessME78(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 9:
                    iflashProcess = new FlashProcessME78(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 10:
                    iflashProcess = new FlashProcessME711(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 11:
                    iflashProcess = new FlashProcessME781T(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 12:
                    iflashProcess = new FlashProcessSDI9(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 13:
                    iflashProcess = new FlashProcessSDI9(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
                case 14:
                    iflashProcess = new FlashProcessSDI9(this.ivehicleConnector, this.FlashReadData, flashConfig);
                    break;
            }
        }
        /// <summary>
        /// These forwarders need InitFlashInterface to have set iflashProcess. Without it, each
        /// call throws a NullReferenceException.
        /// </summary>
        private bool ConnectToControlModule()
        {
            return iflashProcess.Connect();
        }
        public void DisableFans997()
        {
        }
        private void ReadECUParameters()
        {
            iflashProcess.ReadECUParameters();
        }
        private bool PrepareReadFlash()
        {
            return iflashProcess.PrepareReadFlash();
        }
        private bool ReadECUFlashMemory()
        {
            return iflashProcess.ReadECUFlashMemory();
        }
        private void ResetECU()
        {
            iflashProcess.ResetECU();
        }

        /// <summary>
        /// Compares the VIN read from the module with the VIN in the loaded client file. Only on a
        /// match does it ask the flash process to compare the module's parameters with the file's
        /// original read data.
        /// </summary>
        private bool VerifyParameterVIN()
        {
            if (this.FlashReadData.VIN == flashClientTune.VIN)
                return iflashProcess.ConfirmECUParameters(flashClientTune.OrigFlashReadData);
            ErrorMessages.Add("VIN does not match file");
            return false;
        }

        private double GetECUVoltage()
        {
            return iflashProcess.GetECUVoltage();
        }

        private bool PrepareForWrite()
        {
            return iflashProcess.PrepareForWrite();
        }
        private bool WriteBinaryFile(byte[] binFile)
        {
            return iflashProcess.WriteFlash(binFile);
        }
        private bool WritePAFFile(List<IPAFCommand> instructionList)
        {
            // transferSize here is the field that PrepareFileData summed up, not a parameter. The
            // instruction list passed in is normally that same field.
            return iflashProcess.WriteFlashByPAF(instructionList, transferSize);
        }
        private bool WriteMPCFile(byte[] procFile, byte[] binFile)
        {
            return iflashProcess.WriteFlashWithProcessor(procFile, binFile);
        }
        #region "Files"

        /// <summary>
        /// Serializes the whole FlashReadData, including the read image, as XML. The writer is
        /// closed before encryption so the encrypted copy is made from the complete file.
        /// </summary>
        private void CreateClientTuneFile()
        {
            XmlSerializer s = new XmlSerializer(typeof(FlashReadData));
            // VIN.tr file contains the binaries and information allowing the manipulation of the parameters 
            string outputFileName = System.IO.Path.Combine(this.FlashReadData.OutputPath, this.FlashReadData.VIN + ".tr");
            TextWriter w = new StreamWriter(outputFileName);
            s.Serialize(w, this.FlashReadData);
            w.Close();
            EncryptOutputFile(outputFileName);
        }
        /// <summary>
        /// Reads a FlashReadData back, decrypting it with the client key when the name ends in "x",
        /// such as a .trx file. The result replaces this instance's FlashReadData and is also
        /// returned.
        /// </summary>
        public FlashReadData DeSerializeFromXML(string filename)
        {
            XmlSerializer s = new XmlSerializer(typeof(FlashReadData));

            // create an instance of XmlTextReader and specify it as
            // the parameter 
            XmlTextReader r;
            r = (StringFunctions.Right(filename, 1) == "x") ? new XmlTextReader(StringFunctions.GetEncryptedFile(filename, ClientFileKey)) : new XmlTextReader(new FileStream(filename, FileMode.Open));
            // Documents that contain a DTD are rejected rather than parsed.
            r.DtdProcessing = DtdProcessing.Prohibit;
            this.FlashReadData = (FlashReadData)s.Deserialize(r);
            r.Close();

            return this.FlashReadData;

        }
        /// <summary>
        /// Builds a file target under the user's InternetCache folder, or under a fixed folder when
        /// a debugger is attached, and installs either that target or a null target that discards
        /// every message.
        /// </summary>
        public void ConfigureLogging(bool loggingOn)
        {
            NLog.Targets.FileTarget fileTarget = new NLog.Targets.FileTarget();
            NLog.Targets.NullTarget nullTarget = new NLog.Targets.NullTarget();


            fileTarget.Layout = "${qpc} ${logger} ${message}";


            fileTarget.FileName = "${specialfolder:InternetCache}/logfile.log";
            fileTarget.ArchiveFileName = "${specialfolder:InternetCache}/log.{#####}.log";
            if (System.Diagnostics.Debugger.IsAttached)
            {
                fileTarget.FileName = @"c:\Logs\TFTManager\logfile.log";
                fileTarget.ArchiveFileName = @"c:\Logs\TFTManager\log.{#####}.log";
            }
            // This is 30 × 1024 × 1000 = 30,720,000 bytes per file before rolling over. With
            // MaxArchiveFiles at 2, at most two archives are kept.
            fileTarget.ArchiveAboveSize = 30 * 1024 * 1000;
            fileTarget.MaxArchiveFiles = 2;
            fileTarget.ConcurrentWrites = true;

            var asyncWrapper = new NLog.Targets.Wrappers.AsyncTargetWrapper();
            asyncWrapper.WrappedTarget = fileTarget;
            asyncWrapper.QueueLimit = 5000;
            asyncWrapper.OverflowAction = NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard;

            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(fileTarget);

            // This second call replaces the configuration set just above, so loggingOn decides the
            // target that stays in effect.
            if (loggingOn)
                NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(fileTarget);
            else
                NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(nullTarget);

            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        }
        public FlashConfiguration LoadClientConfiguration()
        {
            // CodeBase is a file URI. Removing the "file:\" prefix that GetDirectoryName leaves
            // (on Linux "file:") turns it into a plain path.
            string localExePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", String.Empty).Replace("file:", String.Empty);
            string localClientCfgPath = localExePath + @"\ClientConfig.xml";
            // When the folder path already contains "Client", no subfolder is added, so the first
            // and third candidates are the same file.
            if (!localExePath.Contains("Client"))
            {
                localExePath += @"\Client";
            }

            string localClientCfgPath2 = localExePath + @"\ClientConfig.xml";
            string programDataCfgPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + @"CyviRen\ClientConfig.xml";
            if (File.Exists(localClientCfgPath2))
            {
                this.strConfigFile = localClientCfgPath2;
            }
            else if (File.Exists(programDataCfgPath))
            {
                this.strConfigFile = programDataCfgPath;
            }
            else if (File.Exists(localClientCfgPath))
            {
                this.strConfigFile = localClientCfgPath;
            }
            else
            {
                throw new Exception("Could not locate a configuration file");
            }

            return LoadConfigurationFile();
        }
        public FlashConfiguration LoadConfiguration()
        {
            // Uses the same prefix removal as LoadClientConfiguration, so "file:\C:\App" becomes
            // "C:\App\Config.xml".
            strConfigFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + @"\Config.xml";
            strConfigFile = strConfigFile.Replace(@"file:\", String.Empty).Replace("file:", String.Empty);
            this.flashConfig = LoadConfigurationFile();
            return this.flashConfig;
        }
        /// <summary>
        /// Needs strConfigFile to have been set by one of the load methods. A missing file makes
        /// the FileStream throw.
        /// </summary>
        public FlashConfiguration LoadConfigurationFile()
        {
            XmlSerializer s = new XmlSerializer(typeof(FlashConfiguration));
            XmlTextReader r = new XmlTextReader(new FileStream(strConfigFile, FileMode.Open));
            r.DtdProcessing = DtdProcessing.Prohibit;
            this.flashConfig = (FlashConfiguration)s.Deserialize(r);

            // The file's LogComms value is overwritten before logging is configured, so loading a
            // configuration always turns on the file target.
            flashConfig.LogComms = true;
            ConfigureLogging(flashConfig.LogComms);
            r.Close();

            return this.flashConfig;
        }
        /// <summary>
        /// Overwrites Config.xml beside the assembly and keeps the given object as the active
        /// configuration. It returns true or throws, so false never comes back.
        /// </summary>
        public bool SaveConfiguration(FlashConfiguration currentConfiguration)
        {
            this.flashConfig = currentConfiguration;

            strConfigFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase) + "\\" + @"Config.xml";
            strConfigFile = strConfigFile.Replace(@"file:\", String.Empty).Replace("file:", String.Empty);

            XmlSerializer s = new XmlSerializer(typeof(FlashConfiguration));
            TextWriter w = new StreamWriter(strConfigFile);
            s.Serialize(w, this.flashConfig);
            w.Close();

            return true;
        }

        /// <summary>
        /// Creates the target folder if needed, then writes the configuration there. Unlike
        /// SaveConfiguration, it does not change the active configuration.
        /// </summary>
        public bool ExportConfiguration(string outputPath, FlashConfiguration currentConfiguration)
        {
            FileInfo fi = new FileInfo(outputPath);
            if (!Directory.Exists(fi.Directory.ToString()))
            {
                Directory.CreateDirectory(fi.Directory.ToString());
            }

            XmlSerializer s = new XmlSerializer(typeof(FlashConfiguration));
            TextWriter w = new StreamWriter(outputPath);
            s.Serialize(w, currentConfiguration);
            w.Close();
            return true;
        }
        public void CreateClientChangeFile(string outputFileName)
        {
            // A local variable with the same name as the field, so the loaded client tune in the
            // field is not touched.
            FlashClientTune flashClientTune = new FlashClientTune();
            flashClientTune.VIN = this.FlashReadData.VIN;
            flashClientTune.LicenseInfo = this.flashLicenseInfo;
            flashClientTune.OrigFlashReadData = this.FlashReadData;
            // OrigFlashReadData refers to this instance's FlashReadData, so this also empties the
            // instance's own read image, not just the copy written to the file.
            flashClientTune.OrigFlashReadData.ReadData = new byte[0];
            // VIN.acl file contains single client information only - no tuning
            XmlSerializer s = new XmlSerializer(typeof(FlashClientTune));
            TextWriter w = new StreamWriter(outputFileName);
            s.Serialize(w, flashClientTune);
            w.Close();
            EncryptOutputFile(outputFileName);
        }
        public void CreateClientTuneFile(FlashClientTune flashClientTune, List<string> binaryPath, string outputFileName)
        {
            // WriteFileNames keeps every path given, but WriteDataFiles is filled one file at a
            // time. A validation failure returns before anything is serialized.
            flashClientTune.WriteDataFiles = new List<byte[]>();
            flashClientTune.WriteFileNames = binaryPath.ToArray();

            foreach (string strFile in binaryPath)
            {
                // The first file that fails validation stops the method with its error. No client
                // file is written.
                if (!ValidateFileSize(strFile)) return;
                flashClientTune.WriteDataFiles.Add(File.ReadAllBytes(strFile));
            }

            flashClientTune.LicenseInfo = this.flashLicenseInfo;
            // Needs the passed tune's OrigFlashReadData to be set. Its read image is emptied in
            // the caller's object as well as in the file.
            flashClientTune.OrigFlashReadData.ReadData = new byte[0];
            XmlSerializer s = new XmlSerializer(typeof(FlashClientTune));
            TextWriter w = new StreamWriter(outputFileName);
            s.Serialize(w, flashClientTune);
            w.Close();
            EncryptOutputFile(outputFileName);
        }

        /// <summary>
        /// Decrypts and deserializes a client file. It then keeps its parameters and license,
        /// decides between a changes-only write and a data write, and copies the "Prog Code"
        /// parameter into the original read data for the recovery path. licenseValid is always set
        /// to true here.
        /// </summary>
        public FlashClientTune LoadClientTuneFile(string clientFilePath, out bool licenseValid)
        {
            bool hasChanges = false;
            bool hasData = false;
            XmlSerializer s = new XmlSerializer(typeof(FlashClientTune));
            XmlTextReader r = new XmlTextReader(StringFunctions.GetEncryptedFile(clientFilePath, ClientFileKey));
            r.DtdProcessing = DtdProcessing.Prohibit;
            // create an instance of XmlTextReader and specify it as
            // the parameter 
            this.flashClientTune = (FlashClientTune)s.Deserialize(r);
            // The parameters are kept before the reader closes. WriteClientFile and the recovery
            // path later write these values.
            changeParameters = flashClientTune.OrigFlashReadData.ECUParameters;
            r.Close();

            this.flashLicenseInfo = flashClientTune.LicenseInfo;

            licenseValid = true;
            //Figure out which file type is included
            foreach (EcuParameter param in changeParameters)
            {
                if (param.OriginalValue != param.PresentValue)
                {
                    hasChanges = true;
                    break;
                }
            }
            // Needs WriteFileNames to be non-null. Any entry at all counts as data, whether or not
            // its type is recognised.
            if (flashClientTune.WriteFileNames.Length != 0)
            {
                hasData = true;
            }

            // A file with neither changes nor data leaves None, so an earlier file is not written again.
            writeType = WriteType.None;
            // Only a file with changes and no data becomes ChangesOnly here. With data,
            // PrepareFileData decides the type and sets writeChangeParams to hasChanges.
            if (hasChanges && !hasData)
            {
                writeType = WriteType.ChangesOnly;
                writeChangeParams = true;
            }
            if (hasData)
                PrepareFileData(flashClientTune.WriteDataFiles, flashClientTune.WriteFileNames, hasChanges);

            foreach (EcuParameter param in flashClientTune.OrigFlashReadData.ECUParameters)
            {
                // The first parameter with this description wins. If none has it, the
                // ProgrammingCode from the file is kept.
                if (param.Description == "Prog Code")
                {
                    flashClientTune.OrigFlashReadData.ProgrammingCode = param.PresentValue;
                    break;
                }
            }
            return flashClientTune;

        }
        /// <summary>
        /// Chooses the write type from the file extensions and loads the matching buffers. One org
        /// or bin file gives Bin and one map file gives Map; two files give Mpc when either ends in
        /// mpc, otherwise PAF when either ends in paf. Three or more files return false.
        /// </summary>
        public bool PrepareFileData(List<byte[]> dataFiles, string[] fileNames, bool includesChanges)
        {
            // Files that match no write type leave None, so an earlier file is not written again.
            writeType = WriteType.None;
            writeChangeParams = includesChanges;
            // A null name list with changes returns without setting DataPrepared, so WriteBin
            // still refuses unless an earlier call set it.
            if (fileNames == null && includesChanges)
            {
                writeType = WriteType.ChangesOnly;
                return true;
            }
            if (fileNames.Length == 0 && includesChanges)
            {
                writeType = WriteType.ChangesOnly;
                DataPrepared = true;
                return true;
            }
            instructionList = new List<IPAFCommand>();
            transferSize = 0;
            // Only the last three characters are compared, in lowercase. For example, "Tune.BIN"
            // gives "bin".
            string fileType = StringFunctions.Right(fileNames[0], 3).ToLower();
            {
                if (fileNames.Length == 1)
                {
                    if (fileType == "org" || fileType == "bin")
                    {
                        writeType = WriteType.Bin;
                        fileDataBin = dataFiles[0];
                    }
                    else if (fileType == "map")
                    {
                        writeType = WriteType.Map;
                        fileDataBin = dataFiles[0];
                    }
                }
                else if (fileNames.Length == 2)
                {
                    string secondFileType = StringFunctions.Right(fileNames[1], 3).ToLower();
                    // mpc is tested on both names before paf, so an mpc and paf pair becomes an
                    // Mpc write.
                    if (fileType == "mpc")
                    {
                        writeType = WriteType.Mpc;
                        fileDataMpc = dataFiles[0];
                        fileDataBin = dataFiles[1];
                    }
                    else if (secondFileType == "mpc")
                    {
                        writeType = WriteType.Mpc;
                        fileDataMpc = dataFiles[1];
                        fileDataBin = dataFiles[0];
                    }
                    else if (fileType == "paf")
                    {
                        writeType = WriteType.PAF;
                        bool bswap;
                        int offsetAdd;
                        // The paf file's instructions go first, then the other file's.
                        // transferSize is the sum of both offsets, for example 4096 and 0 give
                        // 4096.
                        instructionList.AddRange(FlashUtil.PrepareInstructions(FlashUtil.ParsePAFBytes(dataFiles[0]), out bswap, out offsetAdd));
                        transferSize += offsetAdd;
                        instructionList.AddRange(FlashUtil.PrepareInstructions(FlashUtil.ParsePAFBytes(dataFiles[1]), out bswap, out offsetAdd));
                        transferSize += offsetAdd;
                    }
                    else if (secondFileType == "paf")
                    {
                        writeType = WriteType.PAF;
                        bool bswap;
                        int offsetAdd;
                        instructionList.AddRange(FlashUtil.PrepareInstructions(FlashUtil.ParsePAFBytes(dataFiles[1]), out bswap, out offsetAdd));
                        transferSize += offsetAdd;
                        instructionList.AddRange(FlashUtil.PrepareInstructions(FlashUtil.ParsePAFBytes(dataFiles[0]), out bswap, out offsetAdd));
                        transferSize += offsetAdd;
                    }
                }
                else
                {
                    // Returns without changing DataPrepared, so it keeps whatever value an earlier
                    // call left.
                    return false;
                }
            }
            // A single file with an unknown extension, or a pair with neither mpc nor paf, also
            // gets here with writeType None and DataPrepared set.
            DataPrepared = true;
            return true;
        }
        private void EncryptOutputFile(string outputFileName)
        {
            // The encrypted copy gets the same name plus "x" (.tr to .trx, .acl to .aclx). The
            // plain file is kept only while a debugger is attached.
            StringFunctions.EncryptFile(outputFileName, outputFileName + "x", ClientFileKey);
            if (System.Diagnostics.Debugger.IsAttached) return;
            File.Delete(outputFileName);
        }
        public FlashLicenseInfo ValidateLicenseFile(string clientFilePath)
        {
            // The license is built from the given file and the current read data, then stored so
            // later client files carry it in LicenseInfo.
            this.flashLicenseInfo = new FlashLicenseInfo(clientFilePath, this.FlashReadData);
            return this.flashLicenseInfo;

        }
        /// <summary>
        /// Builds the PAF file names from a software number and hands them, with a per-type
        /// transfer size, to FlashUtil.ProduceOutput. A missing file returns an error text instead
        /// of throwing. The number must have at least 12 characters, or the Substring calls throw.
        /// </summary>
        public string GenFile(string exportFileName, string longSoftwareNumber, string pafDirectory)
        {
            var shortSoftwareNumber = longSoftwareNumber.Substring(longSoftwareNumber.Length - 8, 8);
            // For a number "ABC157DEFGHIJKLM", this gives "157_FGHI". The short number is its last
            // eight characters, "FGHIJKLM".
            var fileName = longSoftwareNumber.Substring(3, 3) + "_" + longSoftwareNumber.Substring(8, 4);
            string[] pafFiles;
            string memType;
            int transferSize;
            // The three characters at positions 3 to 5 choose the memory type, the transfer size
            // and how many file slots there are. Any other value falls to "Unknown" with two slots
            // and 1048576 bytes.
            switch (fileName.Substring(0, 3))
            {
                case "156":
                    memType = "7.8 Turbo";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    break;
                case "155":
                    memType = "5.2.2";
                    transferSize = 131072;
                    pafFiles = new string[1];
                    break;
                case "157":
                    memType = "7.2";
                    transferSize = 524288;
                    pafFiles = new string[2];
                    break;
                case "161":
                    memType = "7.8 NA";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    break;
                case "190":
                    memType = "7.8.1";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    break;
                case "191":
                    memType = "7.8.1";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    break;
                case "193":
                    memType = "ME781T";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    shortSoftwareNumber = StringFunctions.Right(longSoftwareNumber, 8);
                    // For this type, the two halves of the last eight characters are swapped, so
                    // "FGHIJKLM" gives the file name "JKLMFGHI".
                    fileName = shortSoftwareNumber.Substring(4, 4) + shortSoftwareNumber.Substring(0, 4);
                    break;
                default:
                    memType = "Unknown";
                    transferSize = 1048576;
                    pafFiles = new string[2];
                    break;
            }
            // This type needs one .522 file named by the short number. All others need a .paf file
            // named by fileName and a .daf file named by the short number.
            if (memType == "5.2.2")
            {
                if (!System.IO.File.Exists(pafDirectory + "\\" + shortSoftwareNumber + ".522"))
                    return "Either the supplied software number is invalid or the PAF directory is missing a file the file name would be: " + shortSoftwareNumber + ".522";
                pafFiles[0] = pafDirectory + "\\" + shortSoftwareNumber + ".522";
            }
            else
            {
                if (!System.IO.File.Exists(pafDirectory + "\\" + fileName + ".paf"))
                    return "Either the supplied software number is invalid or the PAF directory is missing a file the file name would be: " + fileName + ".paf";
                pafFiles[0] = pafDirectory + "\\" + fileName + ".paf";
                if (!System.IO.File.Exists(pafDirectory + "\\" + shortSoftwareNumber + ".daf"))
                    return "Either the supplied software number is invalid or the PAF directory is missing a file the file name would be: " + shortSoftwareNumber + ".daf";
                pafFiles[1] = pafDirectory + "\\" + shortSoftwareNumber + ".daf";
            }
            FlashUtil.ProduceOutput(exportFileName, pafFiles, transferSize);
            return "File generation is complete";
        }

        /// <summary>
        /// Returns a 131072-byte window, the addresses 0x8E0000 up to 0x900000, taken from the read
        /// image. If the read range does not cover that whole window, the buffer is returned as all
        /// zeros.
        /// </summary>
        public byte[] ExtractMapME781T()
        {
            byte[] dataBin = new byte[131072];
            // 917504 is 0xE0000, the window's distance from 0x800000. A read starting at "800000"
            // gives offset 917504, and a read starting at "8E0000" gives offset 0.
            int offset = 917504 - (Convert.ToInt32(this.FlashReadData.ReadMemStart, 16) - 0x800000);
            // The read must start at or before 0x8E0000 and stop at or after 0x900000. 0x8E0000 +
            // 131072 = 0x900000, so the window then lies inside the image.
            if (Convert.ToInt32(this.FlashReadData.ReadMemStart, 16) <= 0x8E0000 & Convert.ToInt32(this.FlashReadData.ReadMemStop, 16) >= 0x900000)
            {
                for (int i = 0; i < 131072; i++)
                {
                    dataBin[i] = this.FlashReadData.ReadData[i + offset];
                }
            }
            return dataBin;
        }
        #endregion
    }

}
