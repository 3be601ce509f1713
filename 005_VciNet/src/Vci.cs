using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HidLibrary;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using DiagnoseFramework;

namespace VciNet
{
    public class Vci : IVehicleConnector
    {
        private const int Timeout = 250;
        private const int EEPROMBlockSize = 64;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public bool DevicePreset { get; set; }


        public float Voltage { get; private set; }
        public bool Valid { get; private set; }
        public bool Disabled { get; private set; }
        public string ProductVersion { get; private set; }
        public string HardwareVersion { get; private set; }
        public bool Bootloader { get; private set; }

        private HidDevice _selectedDevice;
        public double FirmwareUpdateProgress { get; set; }

        private string _productCode;
        private readonly RSAEncryption _rsaEncryption = new RSAEncryption();

        private ProtocolConfig _protocolConfig;
        private IProtocol _currentProtocol;

        /// <summary>
        /// The first matching cable is opened. Product id 0x8082 marks a cable already in
        /// bootloader mode.
        /// </summary>
        public Vci()
        {
            SetupLogging();
            var hidDevices = HidDevices.Enumerate().ToArray();
            _logger.Info("Logging started");
            foreach (var device in hidDevices)
            {
                if (device.Attributes.ProductId == 0x8084 & device.Attributes.VendorId == 0x1FC9)
                {
                    _selectedDevice = device;
                    _logger.Info("VCI Detected");
                    device.MonitorDeviceEvents = false;//change to true to enable auto connect
                    _selectedDevice.OpenDevice();
                    DevicePreset = true;
                    break;
                }
                if (device.Attributes.ProductId == 0x8082 & device.Attributes.VendorId == 0x1FC9)
                {
                    _selectedDevice = device;
                    _logger.Info("VCI Detected");
                    _selectedDevice.OpenDevice();
                    Bootloader = true;
                    DevicePreset = true;
                    break;
                }
            }
            if (_selectedDevice == null)
            {
                DevicePreset = false;
                return;
            }
        }

        public string CableStatus()
        {
            return "";
        }

        public void Logging(bool onOff)
        {
        }

        private void CableRemoved()
        {
            DevicePreset = false;
        }

        private void CableInserted()
        {
            if (!DevicePreset)
            {
                DevicePreset = OpenDevice(1);
            }
        }

        public string Variant()
        {
            return "";
        }

        public Vci(ushort pid)
        {
            SetupLogging();
            var hidDevices = HidDevices.Enumerate().ToArray();
            _logger.Info("Logging started");
            foreach (var device in hidDevices)
            {
                if (device.Attributes.ProductId == pid & device.Attributes.VendorId == 0x1FC9)
                {
                    _selectedDevice = device;
                    _logger.Info("VCI Detected");
                    _selectedDevice.OpenDevice();
                    break;
                }
            }
            if (_selectedDevice == null)
            {
                DevicePreset = false;
                return;
            }
            DevicePreset = true;
        }

        public Vci(HidDevice hidDevice)
        {
            SetupLogging();
            _selectedDevice = hidDevice;
            _selectedDevice?.OpenDevice();
            _logger.Info("Logging started");
            _logger.Info("VCI Detected");
            if (_selectedDevice == null)
            {
                DevicePreset = false;
                return;
            }
            DevicePreset = true;
        }

        /// <summary>
        /// The finalizer closes the handle in case the caller never disconnects.
        /// </summary>
        ~Vci()
        {
            if (_selectedDevice != null)
            {
                _selectedDevice.CloseDevice();
            }
        }

        public void ReOpenDevice()
        {
            _selectedDevice.CloseDevice();
            _selectedDevice = null;
            var hidDevices = HidDevices.Enumerate().ToArray();
            _logger.Info("Logging started");
            foreach (var device in hidDevices)
            {
                if (device.Attributes.ProductId == 0x8084 & device.Attributes.VendorId == 0x1FC9)
                {
                    _selectedDevice = device;
                    _logger.Info("VCI Detected");
                    _selectedDevice.OpenDevice();
                    DevicePreset = true;
                    break;
                }
                if (device.Attributes.ProductId == 0x8082 & device.Attributes.VendorId == 0x1FC9)
                {
                    _selectedDevice = device;
                    _logger.Info("VCI Detected");
                    _selectedDevice.OpenDevice();
                    Bootloader = true;
                    DevicePreset = true;
                    break;
                }
            }
            if (_selectedDevice == null)
            {
                DevicePreset = false;
                return;
            }

            DevicePreset = true;
        }

        /// <summary>
        /// If the flag is already set, the method returns without touching the device.
        /// </summary>
        public bool EnterBootloader()
        {
            if (Bootloader)
            {
                return true;
            }
            SetBootloader(true);
            ResetInterface();
            return OpenDevice(3);
        }

        public bool LeaveBootloader()
        {
            Bootloader = false;
            SetBootloader(false);
            ResetInterface();
            return OpenDevice(3);
        }

        /// <summary>
        /// Each attempt re-enumerates immediately with no pause between attempts. After opening it
        /// waits one second before first use. It does not update the Bootloader flag.
        /// </summary>
        public bool OpenDevice(int retry)
        {
            for (int a = 0; a < retry; a++)
            {
                var hidDevices = HidDevices.Enumerate().ToArray();
                foreach (var device in hidDevices)
                {
                    if ((device.Attributes.ProductId == 0x8082 || device.Attributes.ProductId == 0x8084) & device.Attributes.VendorId == 0x1FC9)
                    {
                        _selectedDevice = device;
                        _selectedDevice.OpenDevice();
                        System.Threading.Thread.Sleep(1000);
                        return true;
                    }
                }
            }
            return false;
        }

        public double CurrentVoltage()
        {
            ReportExternalPowerStatus();

            return Voltage;
        }

        public string DeviceName()
        {
            return "VCI";
        }

        /// <summary>
        /// Only a reply longer than 4 bytes with bytes 2 and 3 both equal to 1 sets the flag. This
        /// method never clears it.
        /// </summary>
        public bool IsInBootloader()
        {
            var mode = new VciMessage(VCICommand.GET_MODE, new byte[] { });
            VciMessage modeReceived = SendReadVCIMessage(mode);
            if (modeReceived.RawData.Length > 4 && modeReceived.RawData[2] == 1 && modeReceived.RawData[3] == 1)
            {
                Bootloader = true;
            }
            return Bootloader;
        }
        private void DisableLog()
        {
        }
        /// <summary>
        /// The image is padded with zeros to whole 256-byte pages. Each page is written in 64-byte
        /// blocks, each prefixed with its 4-byte little-endian flash address. For example, a
        /// 1000-byte file becomes 4 pages with 24 padding bytes, and page 2's third block goes to
        /// 0x8000 + 512 + 128.
        /// </summary>
        public bool UpdateFirmware(string firmwarePath)
        {
            DisableLog();

            const int FLASH_BASE_ADDRESS = 0x8000;

            int writeBlockSize = EEPROMBlockSize;
            /* Validate file */

            if (!File.Exists(firmwarePath))
            {
                _logger.Warn("File path for firmware file is invalid");
                return false;
            }
            /* Send set bootloader to TRUE command */
            if (!EnterBootloader())
            {
                return false;
            }
            var fileBytes = File.ReadAllBytes(firmwarePath);
            // This is a ceiling division. An empty file gives zero pages, so the method only
            // enters and then leaves the bootloader.
            int totalPages = (fileBytes.Length) / 256;
            if (totalPages * 256 < fileBytes.Length)
            {
                totalPages++;
            }
            int extraBytes = (totalPages * 256) - fileBytes.Length;
            int indexReference = 0;
            var firmwareWithPadding = new byte[fileBytes.Length + extraBytes];
            fileBytes.CopyTo(firmwareWithPadding, 0);
            for (int a = 0; a < totalPages; a++)
            {
                int flashAddress = FLASH_BASE_ADDRESS + (a * 256);
                var firmwareSection = new byte[256];
                for (int d = 0; d < 256; d++)
                {
                    firmwareSection[d] = firmwareWithPadding[indexReference++];
                }
                int totalSections = firmwareSection.Length / writeBlockSize;
                bool extraBytesFlag = false;
                // 256 divides evenly by 64, so this branch is never taken while writeBlockSize
                // stays 64.
                if (totalSections * writeBlockSize < firmwareSection.Length)
                {
                    totalSections++;
                    extraBytesFlag = true;
                }
                int sectionIndex = 0;
                for (int s = 0; s < totalSections; s++)
                {
                    if (extraBytesFlag && s == totalSections - 1)
                    {
                        writeBlockSize = firmwareSection.Length - sectionIndex;
                    }
                    var sectionWithAddress = new byte[writeBlockSize + 4];
                    BitConverter.GetBytes(flashAddress + (s * writeBlockSize)).CopyTo(sectionWithAddress, 0);
                    for (int b = 0; b < writeBlockSize; b++)
                    {
                        sectionWithAddress[b + 4] = firmwareSection[sectionIndex++];
                    }
                    var writeFlash = new VciMessage(VCICommand.WRITE_FLASH, sectionWithAddress);
                    // A reply without a payload counts as failure. The method then returns without
                    // calling LeaveBootloader, so the device stays in bootloader mode.
                    if (SendReadVCIMessage(writeFlash).Payload == null)
                    {
                        _logger.Warn("Failed to write firmware");
                        return false;
                    }
                }
            }
            // LeaveBootloader clears the flag, resets the device and reopens it, so the handle
            // changes after this call.
            return LeaveBootloader();
        }

        /// <summary>
        /// This variant assumes the device is already in bootloader mode. It writes 32-byte blocks
        /// in 36-byte messages (4 address bytes plus data) but still leaves the bootloader at the
        /// end. It returns false when the file is missing, a block gets no reply or the device
        /// does not come back after the reset.
        /// </summary>
        public bool UpdateFirmwareNoSwitch(string firmwarePath)
        {
            const int FLASH_BASE_ADDRESS = 0x8000;

            /* Validate file */
            if (!File.Exists(firmwarePath))
            {
                _logger.Info("File path for firmware file is invalid");
                return false;
            }
            var fileBytes = File.ReadAllBytes(firmwarePath);
            int totalPages = (fileBytes.Length) / 256;
            if (totalPages * 256 < fileBytes.Length)
            {
                totalPages++;
            }
            int extraBytes = (totalPages * 256) - fileBytes.Length;
            int indexReference = 0;
            var firmwareWithPadding = new byte[fileBytes.Length + extraBytes];
            fileBytes.CopyTo(firmwareWithPadding, 0);
            for (int a = 0; a < totalPages; a++)
            {
                int flashAddress = FLASH_BASE_ADDRESS + (a * 256);
                var firmwareSection = new byte[256];
                for (int b = 0; b < 256; b++)
                {
                    firmwareSection[b] = firmwareWithPadding[indexReference++];
                }
                int totalSections = firmwareSection.Length / 32;
                if (totalSections * 32 < firmwareSection.Length)
                {
                    totalSections++;
                }
                int sectionIndex = 0;
                for (int d = 0; d < totalSections; d++)
                {
                    var sectionWithAddress = new byte[36];
                    BitConverter.GetBytes(flashAddress + (d * 32)).CopyTo(sectionWithAddress, 0);
                    for (int i = 0; i < 32; i++)
                    {
                        sectionWithAddress[i + 4] = firmwareSection[sectionIndex++];
                    }
                    var writeFlash = new VciMessage(VCICommand.WRITE_FLASH, sectionWithAddress);
                    if (SendReadVCIMessage(writeFlash).Payload == null)
                    {
                        // On a failed block it returns false, without leaving the bootloader or
                        // logging.
                        return false;
                    }
                }
            }
            /* Reset the MCU */
            return LeaveBootloader();
        }

        /// <summary>
        /// Byte 0 of the settings memory is the bootloader flag: 1 requests bootloader mode, 0
        /// requests normal mode. It takes effect only after a reset.
        /// </summary>
        public void SetBootloader(bool onOff)
        {
            var bootloaderData = new byte[1];
            if (onOff)
            {
                bootloaderData[0] = 0x01;
            }
            WriteVCIEEPROM(0x00000000, bootloaderData);
        }

        /// <summary>
        /// Data under 252 bytes goes in one message. Larger data goes in 58-byte chunks, each with
        /// its own 4-byte address, followed by the remainder. For 300 bytes that is five chunks at
        /// address+0 to address+232 and then 10 bytes at address+290. The result is always true,
        /// whatever the device replies.
        /// </summary>
        public bool WriteVCIEEPROM(uint address, byte[] data)
        {
            byte[] addressBytes = BitConverter.GetBytes(address);
            if (data.Length < 252)
            {
                var writeEEPromMessageBytes = new byte[data.Length + 4];
                addressBytes.CopyTo(writeEEPromMessageBytes, 0);
                data.CopyTo(writeEEPromMessageBytes, 4);
                var writeEEPromMessage = new VciMessage(VCICommand.WRITE_EEPROM, writeEEPromMessageBytes);
                SendReadVCIMessage(writeEEPromMessage);
                return true;
            }
            int totalSections = data.Length / 58;
            int endingSectionSize = 0;
            int dataIndex = 0;
            if (totalSections * 58 < data.Length)
            {
                endingSectionSize = data.Length - (totalSections * 58);
            }
            for (int a = 0; a < totalSections; a++)
            {
                var dataSection = new byte[62];
                Array.Copy(data, a * 58, dataSection, 4, 58);
                addressBytes = BitConverter.GetBytes(address);
                addressBytes.CopyTo(dataSection, 0);
                var writeEEPromMessage = new VciMessage(VCICommand.WRITE_EEPROM, dataSection);
                SendReadVCIMessage(writeEEPromMessage);
                address = address + 58;
                dataIndex += 58;
            }
            if (endingSectionSize > 0)
            {
                var dataSection = new byte[endingSectionSize + 4];
                addressBytes = BitConverter.GetBytes(address);
                addressBytes.CopyTo(dataSection, 0);
                Array.Copy(data, dataIndex, dataSection, 4, endingSectionSize);
                var writeEEPromMessage = new VciMessage(VCICommand.WRITE_EEPROM, dataSection);
                SendReadVCIMessage(writeEEPromMessage);
            }
            return true;
        }

        /// <summary>
        /// The length is a byte, so at most 255 bytes can be read. Requests under 58 bytes return
        /// the reply payload directly, which may be shorter than asked or null. Longer reads go in
        /// 58-byte steps plus a remainder; for example, 128 gives 58 + 58 + 12.
        /// </summary>
        public byte[] ReadVCIEEPROM(uint address, byte length)
        {
            byte[] addressBytes = BitConverter.GetBytes(address);

            if (length < 58)
            {
                var readEEProm = new byte[5];
                addressBytes.CopyTo(readEEProm, 0);
                readEEProm[4] = length;
                var readMessage = new VciMessage(VCICommand.READ_EEPROM, readEEProm);
                return SendReadVCIMessage(readMessage).Payload;
            }

            var readData = new byte[length];
            int totalSections = length / 58;
            int endingSectionSize = 0;
            if (totalSections * 58 < length)
            {
                endingSectionSize = length - (totalSections * 58);
            }
            for (int a = 0; a < totalSections; a++)
            {
                var readEEProm = new byte[5];
                addressBytes = BitConverter.GetBytes(address);
                addressBytes.CopyTo(readEEProm, 0);
                readEEProm[4] = 58;
                var readMessage = new VciMessage(VCICommand.READ_EEPROM, readEEProm);
                // Each chunk's payload is copied at its own offset. A reply longer than 58 bytes
                // would spill into the next chunk's slot.
                SendReadVCIMessage(readMessage).Payload.CopyTo(readData, a * 58);
                address = address + 58;
            }
            if (endingSectionSize > 0)
            {
                var readEEProm = new byte[5];
                addressBytes = BitConverter.GetBytes(address);
                addressBytes.CopyTo(readEEProm, 0);
                readEEProm[4] = (byte)endingSectionSize;
                VciMessage readMessage = new VciMessage(VCICommand.READ_EEPROM, readEEProm);
                VciMessage receivedData = SendReadVCIMessage(readMessage);
                // A short final reply leaves the tail of readData as zeros instead of failing.
                if (receivedData.Payload.Length >= endingSectionSize)
                {
                    Array.Copy(receivedData.Payload, 0, readData, totalSections * 58, endingSectionSize);
                }
            }
            return readData;
        }

        /// <summary>
        /// The file name is set only under a debugger. Archives roll over above about 30 MB with
        /// two kept, and the async queue drops entries beyond 5000.
        /// </summary>
        public void SetupLogging()
        {
            var fileTarget = new FileTarget { Layout = "${qpc} ${logger} ${message}" };
            if (Debugger.IsAttached)
            {
                fileTarget.FileName = Application.StartupPath + "\\logfile.log";
                fileTarget.ArchiveFileName = Application.StartupPath + "\\log.{#####}.log";
            }
            fileTarget.ArchiveAboveSize = 30720000;
            fileTarget.MaxArchiveFiles = 2;
            fileTarget.ConcurrentWrites = true;
            var wrapper = new AsyncTargetWrapper();
            wrapper.WrappedTarget = fileTarget;
            wrapper.QueueLimit = 5000;
            wrapper.OverflowAction = AsyncTargetWrapperOverflowAction.Discard;

            LogManager.GetCurrentClassLogger();
        }

        public string ReportOrderId()
        {
            byte[] data = ReadVCIEEPROM(33, 26);
            int dataLength = 0;
            for (int a = 0; a < data.Length; a++)
            {
                if (data[a] == 0)
                {
                    dataLength = a;
                    break;
                }
            }
            return StringFunctions.ConvertBytesToAsciiString(data, 0, dataLength);
        }

        /// <summary>
        /// The decrypted signature must begin with the dash-free serial number, then the product
        /// code, then a fixed notice string. If it does not, the check is retried without the
        /// notice. Only the first signatureTest.Length bytes are compared.
        /// </summary>
        public bool VerifySignature()
        {
            // The serial parts are printed in hex without leading zeros, so the length varies.
            // Only a serial whose four parts all have 8 digits reaches 32 characters and shifts
            // the encoded product code by one.
            string serialNumber = ReportSerialNumber().Replace("-", "");
            int snLength = serialNumber.Length;
            int manufacturerOffset = 0;
            if (snLength == 32)
                manufacturerOffset = 1;
            // Sizes are taken from string lengths, so this assumes ConvertStringToByteArray yields
            // one byte per character.
            var signatureTest = new byte[serialNumber.Length + ProductVersion.Length + ("Copywrite Sample Devices LLC.  2005-2014").Length];
            StringFunctions.ConvertStringToByteArray(serialNumber).CopyTo(signatureTest, 0);
            StringFunctions.ConvertStringToByteArray(ProductVersion).CopyTo(signatureTest, serialNumber.Length);
            StringFunctions.ConvertStringToByteArray("Copywrite Sample Devices LLC.  2005-2014").CopyTo(signatureTest, serialNumber.Length + ProductVersion.Length);
            // The signature occupies 128 bytes starting at address 127 of the settings memory.
            var readSignatureData = ReadVCIEEPROM(127, 128);
            var readSignature = StringFunctions.ConvertBytesToHexString(readSignatureData);
            _logger.Info("Read Flash: " + readSignature);
            _rsaEncryption.LoadPublicFromString("<RSAKeyValue><Modulus>ptKhx+Ay1kRComsakki01xazec2+/Tj1kJPETP+GOFdGbiaw0VnwLn20mOS6lBUekxlknNMXF88gWFgynxS6JYFFah6BQ5f8GMdZZhNxVPSUx8xF3iRK14omqMs+DEO2sS2NsJoGXX5jK71J+QvrXMYjqFmvje1Q7htV+jg+sCU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            var decrypt = _rsaEncryption.PublicDecryption(readSignatureData);
            string decodedProduct = StringFunctions.ConvertBytesToAsciiString(decrypt, 0, decrypt.Length);

            if (signatureTest.Where((t, i) => t != decrypt[i]).Any())
            {
                return VerifySignatureAlt();
            }
            // The two product-code characters sit at offset 31, or 32 for a 32-character serial.
            // They must equal the code read from memory.
            var getEncodedProduct = StringFunctions.ConvertBytesToAsciiString(decrypt, 31 + manufacturerOffset, 2);

            if (ProductVersion != getEncodedProduct)
            {
                _logger.Error("Tampering detected Encoded product does not match product version");
                return false;
            }
            _logger.Info("Interface passed RSA signature verification");
            return true;
        }

        /// <summary>
        /// This is the fallback layout: serial number then product code, with no notice string. It
        /// applies the same offset rule for the product code.
        /// </summary>
        public bool VerifySignatureAlt()
        {
            string serialNumber = ReportSerialNumber().Replace("-", "");
            int snLength = serialNumber.Length;
            int manufacturerOffset = 0;
            if (snLength == 32)
                manufacturerOffset = 1;
            var signatureTest = new byte[serialNumber.Length + ProductVersion.Length];
            StringFunctions.ConvertStringToByteArray(serialNumber).CopyTo(signatureTest, 0);
            StringFunctions.ConvertStringToByteArray(ProductVersion).CopyTo(signatureTest, serialNumber.Length);
            var readSignatureData = ReadVCIEEPROM(127, 128);
            var readSignature = StringFunctions.ConvertBytesToHexString(readSignatureData);
            _logger.Info("Read Flash: " + readSignature);
            _rsaEncryption.LoadPublicFromString("<RSAKeyValue><Modulus>ptKhx+Ay1kRComsakki01xazec2+/Tj1kJPETP+GOFdGbiaw0VnwLn20mOS6lBUekxlknNMXF88gWFgynxS6JYFFah6BQ5f8GMdZZhNxVPSUx8xF3iRK14omqMs+DEO2sS2NsJoGXX5jK71J+QvrXMYjqFmvje1Q7htV+jg+sCU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            var decrypt = _rsaEncryption.PublicDecryption(readSignatureData);
            string decodedProduct = StringFunctions.ConvertBytesToAsciiString(decrypt, 0, decrypt.Length);

            if (signatureTest.Where((t, i) => t != decrypt[i]).Any())
            {
                _logger.Error("Tampering detected Signature does not match calculated signature");
                return false;
            }
            var getEncodedProduct = StringFunctions.ConvertBytesToAsciiString(decrypt, 31 + manufacturerOffset, 2);

            if (ProductVersion != getEncodedProduct)
            {
                _logger.Error("Tampering detected Encoded product does not match product version");
                return false;
            }
            _logger.Info("Interface passed RSA signature verification");
            return true;
        }

        /// <summary>
        /// The first character picks the maker prefix and the second picks the tier. Q and S add
        /// nothing. Any code not exactly 2 characters long returns "".
        /// </summary>
        public string ProductCodeToDescription(string productCode)
        {
            string description = "";
            if (productCode.Length != 2)
            {
                return "";
            }
            switch (productCode[0])
            {
                case 'B':
                    description += "Alpine Motorworks ";
                    break;
                case 'P':
                    description += "Braletix ";
                    break;
            }

            switch (productCode[1])
            {
                case 'B':
                    description += "Basic";
                    break;
                case 'E':
                    description += "Enthusiast";
                    break;
                case 'P':
                    description += "Professional";
                    break;
                case 'T':
                    description += "Pro Tuner";
                    break;
                case 'R':
                    description += "Pro Racing";
                    break;
                case 'Q':
                case 'S':
                    break;
            }

            return description;
        }

        /// <summary>
        /// Memory layout read here: byte 0 is the bootloader flag, bytes 1–2 are the product code,
        /// byte 3 is the hardware type and byte 4 is the enable flag. A short read is retried once
        /// after 200 ms.
        /// </summary>
        public string IsDevicePresent()
        {
            if (!DevicePreset)
            {
                return "";
            }
            // Only the code of a cable that passed the signature check is cached.
            if (_productCode != null)
            {
                return _productCode;
            }
            byte[] r1 = ReadVCIEEPROM(0, 48);
            if (r1 == null || r1.Length < 48)
            {
                Thread.Sleep(200);
                r1 = ReadVCIEEPROM(0, 48);
                if (r1 == null || r1.Length < 48)
                {
                    return "";
                }
            }
            string productCode = StringFunctions.ConvertBytesToAsciiString(r1, 1, 2);
            ProductVersion = productCode;
            switch (r1[3])
            {
                case 0x01:
                    HardwareVersion = "VCI-Lite";
                    break;
                case 0x02:
                    HardwareVersion = "VCI-Pro";
                    break;
                default:
                    Valid = false;
                    Disabled = true;
                    break;
            }
            // Byte 4 sets Disabled on its own, overriding the Disabled value chosen above for an
            // unknown hardware type.
            if (r1[4] == 0x01)
            {
                Disabled = false;
            }
            else
            {
                Disabled = true;
            }
            Valid = VerifySignature();
            if (!Valid)
            {
                return "";
            }
            _productCode = productCode;
            ProductVersion = productCode;
            return productCode;
        }

        public bool IsDeviceDisabled()
        {
            return Disabled;
        }

        public void DisconnectInterface()
        {
            var disconnect = new VciMessage(VCICommand.DISCONNECT, new byte[] { });
            SendReadVCIMessage(disconnect);
            _selectedDevice.CloseDevice();
        }

        /// <summary>
        /// This writes 0 to the enable flag at address 4, which IsDevicePresent reads as byte 4.
        /// </summary>
        public void DisableInterface()
        {
            var disable = new byte[1];
            WriteVCIEEPROM(0x00000004, disable);
            Disabled = true;
        }

        public void EnableInterface()
        {
            var enable = new byte[] { 1 };
            WriteVCIEEPROM(0x00000004, enable);
            Disabled = false;
        }

        public void ResetInterface()
        {
            var reset = new VciMessage(VCICommand.RESET, new byte[] { });
            SendVCIMessage(reset);
        }
        public bool IsValid()
        {
            return Valid;
        }

        /// <summary>
        /// This reads the 22-byte vehicle number area: a count byte at address 10, then three
        /// 7-character slots. Matching is a substring search over the whole area, count byte
        /// included.
        /// </summary>
        public bool CheckVIN(string vin)
        {
            byte[] storedVin = ReadVCIEEPROM(10, 22);
            if (storedVin.Length < 22)
            {
                return false;
            }
            string storedVins = StringFunctions.ConvertBytesToAsciiString(storedVin, 0, storedVin.Length);

            return storedVins.Contains(vin);
        }

        /// <summary>
        /// Numbers must be exactly 7 bytes and at most three are kept. A number already stored
        /// returns true without writing.
        /// </summary>
        public bool AddVin(string vin, int vinLimit)
        {
            var storedVins = GetStoredVins();
            if (storedVins.Contains(vin))
            {
                return true;
            }

            int totalVin = storedVins.Length + 1;
            if (totalVin > 3)
            {
                return false;
            }

            var vinData = StringFunctions.ConvertStringToByteArray(vin);
            if (vinData.Length != 7)
            {
                return false;
            }
            // Slot n (1-based) starts at 11 + (n-1)*7, so the slots are at 11, 18 and 25.
            int address = ((totalVin - 1) * 7) + 11;
            WriteVCIEEPROM((uint)address, vinData);
            var vinIndex = new[] { (byte)totalVin };
            // The count is written after the slot, so an interrupted add leaves the count
            // unchanged and ignores the partly written slot.
            return WriteVCIEEPROM(0x0000000A, vinIndex);
        }

        public bool RemoveInvalidVINs()
        {
            return true;
        }

        public string[] GetStoredVins()
        {
            // Makes the assumption that there arent any trialing trash vins. 
            byte[] storedVin = ReadVCIEEPROM(10, 22);
            if (storedVin.Length < 5)
            {
                return new string[0];
            }
            // The count byte is used as-is. Values above 3 would read past the 22 bytes returned.
            int storedVinsCount = storedVin[0];
            var storedVins = new string[storedVinsCount];
            for (int a = 0; a < storedVinsCount; a++)
            {
                storedVins[a] = StringFunctions.ConvertBytesToAsciiString(storedVin, 1 + (a * 7), 7);
            }

            return storedVins;
        }

        /// <summary>
        /// Zeroing all 22 bytes sets the count to 0 and blanks every slot.
        /// </summary>
        public void ClearAllVins(string enableCode)
        {
            var vinStorage = new byte[22];

            WriteVCIEEPROM(0x0000000A, vinStorage);
        }

        /// <summary>
        /// The ADC reply is a big-endian 16-bit raw value scaled by 0.00474. A raw value of 2700
        /// gives about 12.8 V. Readings of 10 V or less return false and leave Voltage at its
        /// previous value.
        /// </summary>
        public bool ReportExternalPowerStatus()
        {
            try
            {
                var powerStatus = new VciMessage(VCICommand.ADC, new byte[] { });
                var curStatus = SendReadVCIMessage(powerStatus);
                if (curStatus == null)
                {
                    return false;
                }
                if (curStatus.Payload.Length < 2)
                {
                    return false;
                }
                var voltage = (float)(StringFunctions.SwitchEndianUInt16(BitConverter.ToUInt16(curStatus.Payload, 0)) * .00474);
                if (voltage > 10)
                {
                    Voltage = voltage;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A 16-byte reply is shown as four little-endian 32-bit words in upper-case hex joined by
        /// dashes. Any other length is logged and returned as "".
        /// </summary>
        public string ReportSerialNumber()
        {
            string serialNumber = "";
            var getSerialNumber = new VciMessage(VCICommand.SERIAL_NUM, new byte[] { });
            VciMessage serialMessage = SendReadVCIMessage(getSerialNumber);
            if (serialMessage.Payload == null)
            {
                return "";
            }
            if (serialMessage.Payload.Length == 16)
            {
                for (int a = 0; a < 4; a++)
                {
                    uint serialPart = BitConverter.ToUInt32(serialMessage.Payload, a * 4);
                    serialNumber = serialNumber + Convert.ToString(serialPart, 16).ToUpper() + "-";
                }
                serialNumber = serialNumber.Substring(0, serialNumber.Length - 1);
            }
            _logger.Info("Device Serial: " + serialNumber);
            return serialNumber;
        }

        public byte[] ReportSerialNumberBytes()
        {
            var getSerialNumber = new VciMessage(VCICommand.SERIAL_NUM, new byte[] { });
            VciMessage serialMessage = SendReadVCIMessage(getSerialNumber);
            return serialMessage.Payload;
        }

        /// <summary>
        /// Each payload byte is zero when its line sees the vehicle bus. The return value is always
        /// 1, whatever the test result.
        /// </summary>
        public byte LineTest(out string lineStatus)
        {
            lineStatus = "";
            var lineTest = new VciMessage(VCICommand.TEST_KLINE, new byte[] { });
            VciMessage testResult = SendReadVCIMessage(lineTest);
            if (testResult.Payload.Length > 1)
            {
                if (testResult.Payload[0] == 0x00 && testResult.Payload[1] == 0x00)
                {
                    lineStatus = "Both K-lines are working normally vehicle bus detected.  ";
                }
                else if (testResult.Payload[0] > 0 && testResult.Payload[1] > 0)
                {
                    lineStatus = "No bus connected on either K-Line  ";
                }
                else if (testResult.Payload[0] > 0)
                {
                    lineStatus += "K-Line #1 cannot detect vehicle bus  ";
                }
                else if (testResult.Payload[1] > 0)
                {
                    lineStatus += "K-Line #2 cannot detect vehicle bus  ";
                }
            }
            string message = StringFunctions.ConvertBytesToHexString(testResult.Payload).Replace(" ", "");
            _logger.Info("KLine Test: " + message);
            return 0x01;
        }

        /// <summary>
        /// The reply is cut to at most 8 characters.
        /// </summary>
        public string ReportFirmwareVersion()
        {
            var getFirmwareVersion = new VciMessage(VCICommand.FIRMWARE_VER, new byte[] { });
            string firmwareVersion = StringFunctions.BytesToAscii(SendReadVCIMessage(getFirmwareVersion).Payload);
            if (firmwareVersion.Length > 8)
            {
                return firmwareVersion.Substring(0, 8);
            }
            return firmwareVersion;
        }

        public string ReportBootloaderVersion()
        {
            var getBootLoaderVersion = new VciMessage(VCICommand.BOOTLOADER_VER, new byte[] { });
            string bootLoaderVersion = StringFunctions.ConvertBytesToHexString(SendReadVCIMessage(getBootLoaderVersion).Payload).Replace(" ", ".");
            _logger.Info("Boot Loader Version: " + bootLoaderVersion);
            return bootLoaderVersion;
        }

        public void ResetMCU()
        {
            var resetMCU = new VciMessage(VCICommand.RESET, new byte[] { });
            SendVCIMessage(resetMCU);
            _logger.Info("System Reset");
        }

        /// <summary>
        /// The header is total length, command, payload length, zero. A 10-byte payload gives 14,
        /// command, 10, 0. Lengths above 251 do not fit the byte.
        /// </summary>
        public byte[] PrepareVCIMessage(byte command, byte[] message)
        {
            var vciMessage = new byte[message.Length + 4];
            vciMessage[0] = (byte)(message.Length + 4);
            vciMessage[1] = command;
            vciMessage[2] = (byte)(message.Length);
            vciMessage[3] = 0x00;
            message.CopyTo(vciMessage, 4);

            return vciMessage;
        }

        public void HardwareDelay(uint delayTimeInMS)
        {
            var delay = BitConverter.GetBytes(delayTimeInMS);
            var specialCommand = new VciMessage(VCICommand.HW_DELAY, delay);
            SendReadVCIMessage(specialCommand);
        }

        public VciMessage SecureAccess(byte keytype)
        {
            var testMode = new byte[] { 0x20, 0x01 };
            testMode[1] = keytype;
            var specialCommand = new VciMessage(VCICommand.SPECIAL_COMMAND, testMode);
            return SendReadVCIMessage(specialCommand);
        }

        public VciMessage TransitionBaud(byte prog_mode, byte baud_code)
        {
            var specialCommand = new VciMessage(VCICommand.SPECIAL_COMMAND, new[] { (byte)0x10, prog_mode, baud_code });
            return SendReadVCIMessage(specialCommand);
        }
        public VciMessage SendReadVCIMessage(VciMessage sendMessage)
        {
            SendVCIMessage(sendMessage);
            return ReadVCIMessage();
        }

        /// <summary>
        /// Byte 1 of the first report holds the reply length. Replies under 65 bytes are returned
        /// as received. Longer replies are gathered into a 256-byte buffer by asking for NEXT_FRAME
        /// and appending each extra report from its byte 3 on. The buffer's unused tail stays zero.
        /// </summary>
        public VciMessage ReadVCIMessage()
        {
            var receiveMessage = new byte[256];
            int readBufferIndex = 0;
            var recData = _selectedDevice.Read();
            if (recData.Status == HidDeviceData.ReadStatus.Success)
            {
                int messageLength = recData.Data[1];
                readBufferIndex = Math.Min(recData.Data.Length, receiveMessage.Length);
                Array.Copy(recData.Data, 0, receiveMessage, 0, readBufferIndex);
                if (messageLength < 65)
                {
                    return new VciMessage(recData.Data);
                }
                // Loop over reading messages in larger than 64 increments
                do
                {
                    var nextBlockMessage = new VciMessage(VCICommand.NEXT_FRAME, new byte[] { });
                    SendVCIMessage(nextBlockMessage);
                    var extraMessage = _selectedDevice.Read();
                    // An extra report with no data or fewer than 3 bytes ends the gathering early,
                    // so a partial reply is returned.
                    if (extraMessage.Data == null || extraMessage.Data.Length < 3)
                    {
                        break;
                    }
                    var receivedMessageLength = extraMessage.Data[1];
                    // The copy is limited by the count the report declares, the bytes it actually
                    // holds, and the room left in the 256-byte buffer. This means a declared
                    // length over 256 can never overrun the buffer.
                    int copyLength = Math.Min(receivedMessageLength,
                        Math.Min(extraMessage.Data.Length - 3, receiveMessage.Length - readBufferIndex));
                    // Nothing left to copy (buffer full or a zero count) stops the loop; otherwise
                    // it would keep asking for frames forever.
                    if (copyLength <= 0)
                    {
                        break;
                    }
                    Array.Copy(extraMessage.Data, 3, receiveMessage, readBufferIndex, copyLength);
                    readBufferIndex += copyLength;
                } while (readBufferIndex <= messageLength);
            }
            return new VciMessage(receiveMessage);
        }

        public byte[] ReadKLineInit(int kline, int baud)
        {
            byte[] data = new byte[0];
            var readInit = new VciMessage(VCICommand.READ_KLINE_INIT, new byte[] { });
            SendReadVCIMessage(readInit);
            return data;
        }

        public byte[] ReadKLine(int kline, int timeout)
        {
            var readKline = new VciMessage(VCICommand.READ_KLINE, new byte[] { });
            return SendReadVCIMessage(readKline).Payload;
        }

        /// <summary>
        /// Messages under 65 bytes go out as a single report. Longer ones are split: the first
        /// report carries raw bytes 0–63, and each later report starts with a zero byte followed by
        /// up to 64 message bytes. For a 100-byte message, the first write sends bytes 0–63 and the
        /// second sends 37 bytes: a zero, then bytes 64–99.
        /// </summary>
        public void SendVCIMessage(VciMessage sendMessage)
        {
            if (sendMessage.RawData.Length < 65)
            {
                _selectedDevice.Write(sendMessage.RawData);
                return;
            }
            byte[] writeData = new byte[EEPROMBlockSize];
            int startIndex = 0;
            int messageSize = EEPROMBlockSize;
            Array.Copy(sendMessage.RawData, startIndex, writeData, 0, messageSize);
            _selectedDevice.Write(writeData);
            startIndex += EEPROMBlockSize;
            do
            {
                if (sendMessage.RawData.Length - startIndex < EEPROMBlockSize)
                {
                    messageSize = sendMessage.RawData.Length - startIndex;
                }
                writeData = new byte[messageSize + 1];
                Array.Copy(sendMessage.RawData, startIndex, writeData, 1, messageSize);
                _selectedDevice.Write(writeData);
                startIndex += messageSize;
            } while (startIndex < sendMessage.RawData.Length);
        }

        /// <summary>
        /// The address plus length must stay within 0x4000 and the block must be at most 64 bytes.
        /// The header is a little-endian 16-bit address followed by a length byte. A nonzero first
        /// reply byte counts as failure.
        /// </summary>
        private bool WriteEEPROMSection(ushort address, byte[] data)
        {
            if (address + data.Length > 0x4000)
            {
                return false;
            }
            if (data.Length > EEPROMBlockSize)
            {
                return false;
            }
            byte[] targetAddress = BitConverter.GetBytes(address);
            var writeData = new byte[data.Length + 3];
            targetAddress.CopyTo(writeData, 0);
            writeData[2] = (byte)data.Length;
            data.CopyTo(writeData, 3);

            var flashWrite = new VciMessage(VCICommand.WRITE_FLASH, writeData);
            if (SendReadVCIMessage(flashWrite).Payload[0] > 0)
            {
                return false;
            }

            return true;
        }

        public void CANConfig(int baudRate)
        {
            var bytes = Convert.ToByte(baudRate);
            var payload = new byte[1];
            payload[0] = bytes;
            var canConfig = new VciMessage(VCICommand.CAN_CONFIG, payload);
            SendReadVCIMessage(canConfig);
        }

        public void CANAddFilter(ushort canId)
        {
            byte[] bytes = BitConverter.GetBytes(canId);
            var canFilter = new VciMessage(VCICommand.CAN_ADD_FILTER, bytes);
            SendReadVCIMessage(canFilter);
        }

        public byte[] CANRead()
        {
            var canRead = new VciMessage(VCICommand.CAN_READ, new byte[] { });
            VciMessage canResponse = SendReadVCIMessage(canRead);
            return canResponse.Payload;
        }

        public byte[] CANReadAll()
        {
            var canReadAll = new VciMessage(VCICommand.CAN_READ_ALL, new byte[] { });
            VciMessage canResponse = SendReadVCIMessage(canReadAll);
            return canResponse.Payload;
        }

        /// <summary>
        /// The first byte is the total length including this 3-byte header. It is followed by the
        /// little-endian CAN id and then the data.
        /// </summary>
        public void CANWrite(byte[] sendData, ushort canId)
        {
            var canWriteData = new byte[sendData.Length + 3];
            canWriteData[0] = (byte)canWriteData.Length;
            BitConverter.GetBytes(canId).CopyTo(canWriteData, 1);
            sendData.CopyTo(canWriteData, 3);
            var canWrite = new VciMessage(VCICommand.CAN_WRITE, canWriteData);
            SendReadVCIMessage(canWrite);
        }

        public void CANStop()
        {
            var canStop = new VciMessage(VCICommand.CAN_STOP, new byte[] { });
            SendReadVCIMessage(canStop);
        }

        /// <summary>
        /// Rates not listed fall back to the same code as 10400. After switching, the method waits
        /// 50 ms on the cable and counts any non-empty reply to the probe as success.
        /// </summary>
        public bool ChangeBaud(int newBaud)
        {
            byte vci_baud_code = 0x14;
            switch (newBaud)
            {
                case 250000:
                    // 00 = Latency Timer
                    // A7 to D0 =FTDI Chip dec values.
                    vci_baud_code = 0xa7;
                    break;
                case 38400:
                    vci_baud_code = 0x50;
                    break;
                case 166000:
                    vci_baud_code = 0x94;
                    break;
                case 125000:
                    vci_baud_code = 0x87;
                    break;
                case 10400:
                    vci_baud_code = 0x14;
                    break;
            }

            var transition = new byte[] { 0x10, 0x85, 0x00 };
            transition[2] = vci_baud_code;
            var specialCommand = new VciMessage(VCICommand.SPECIAL_COMMAND, transition);
            SendReadVCIMessage(specialCommand);
            HardwareDelay(50);
            var readBaud = new byte[] { 0x3e };
            byte[] response = SendRead(readBaud);
            if (response.Length != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The method collects replies for 700 ms of timeGetTime. Each id is built from reply bytes
        /// 1, 8, 9 and 10, with byte 1 as the most significant.
        /// </summary>
        public UInt32[] DiscoverModulesBMWUDS()
        {
            CANConfig(3);
            var message = new byte[] { 0xdf, 0x03, 0x22, 0xF1, 0x50, 0, 0, 0 };
            CANWrite(message, 1777);
            int currentTime = ProtocolUtil.timeGetTime();
            int endTime = currentTime + 700;
            var responseList = new List<UInt32>();
            do
            {
                byte[] response = CANRead();
                if (response.Length >= 11)
                {
                    if (response[6] == 0xF1)
                    {
                        responseList.Add(BitConverter.ToUInt32(new[] { response[10], response[9], response[8], response[1] }, 0));
                    }
                }
                currentTime = ProtocolUtil.timeGetTime();

            } while (endTime > currentTime);
            CANStop();
            return responseList.ToArray();
        }

        public ControlModuleID[] DiscoverModulesBMWDCAN()
        {
            CANConfig(3);
            var message = new byte[] { 0xdf, 0x03, 0x22, 0xF1, 0x50, 0, 0, 0 };
            for (int a = 0; a < 10; a++)
            {
                CANWrite(message, 1777);
            }
            return new ControlModuleID[0];
        }

        /// <summary>
        /// This replaces the current protocol with a DCAN one for this address. The two indexes are
        /// filled only when the first reply is longer than 27 bytes.
        /// </summary>
        private ControlModuleID GetModuleIDDCAN(byte address)
        {
            var config = new ProtocolConfig
            {
                MessageAddress = address,
                Protocol = "DCAN"
            };
            var initialCommands = new List<byte[]>();
            var message = new byte[] { 0x1A, 0x80 };
            initialCommands.Add(message);
            SetProtocolConfig(config);
            List<byte[]> responses;
            bool initSuccessful = Initialize(initialCommands, out responses);
            var control = new ControlModuleID
            {
                DeviceAddress = address
            };
            if (initSuccessful && responses[0].Length > 27)
            {
                control.DiagnosticIndex = BitConverter.ToUInt16(responses[0], 10);
                control.VariantIndex = BitConverter.ToUInt16(responses[0], 12);
            }
            return control;
        }

        /// <summary>
        /// Every later protocol call goes through the protocol object created here, so this must be
        /// called before Initialize, SendRead or Disconnect.
        /// </summary>
        public void SetProtocolConfig(ProtocolConfig protocolConfig)
        {
            _protocolConfig = protocolConfig;
            _currentProtocol = new VCIProtocol(_protocolConfig, this);
        }

        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults)
        {
            return _currentProtocol.Initialize(initialCommands, out initResults);
        }

		public bool Initialize(CommandContainer[] initialCommand)
        {
            return _currentProtocol.Initialize(initialCommand);
        }

		public void KeepAlive(CommandContainer[] keepAliveCommand)
        {
            _currentProtocol.KeepAlive(keepAliveCommand);
        }

        public void ConfigureInterfaceForSimulation()
        {
            _currentProtocol.ConfigureInterfaceForSimulation();
        }

        /// <summary>
        /// The order matters: the protocol closes first, then TP16/TP20 get a single closing byte
        /// on the source id. BMWUDS returns without a reset or wait. KWP2000 skips the reset but
        /// still waits one second.
        /// </summary>
        public void Disconnect()
        {
            _currentProtocol.Disconnect();
            if (_protocolConfig.Protocol == "TP16" | _protocolConfig.Protocol == "TP20")
            {
                CANWrite(new byte[] { 0xA8 }, _protocolConfig.SourceCanId);
            }
            if (_protocolConfig.Protocol == "BMWUDS")
            {
                return;
            }
            if (_protocolConfig.Protocol != "KWP2000")
            {
                ResetInterface();
            }
            Thread.Sleep(1000);
        }

        public List<byte[]> SendRead(List<byte[]> dataToSend)
        {
            return _currentProtocol.SendRead(dataToSend);
        }

		/// <summary>
		/// Every container is sent, but only the first reply is returned; an empty array gives an
		/// empty result.
		/// </summary>
		public byte[] SendRead(CommandContainer[] commandContainer)
        {
			var result = commandContainer
				.Select(container => SendRead(container.command)).ToList();
            return result.Count > 0 ? result[0] : new byte[0];
        }

        public byte[] SendRead(byte[] dataToSend)
        {
            _logger.Info("Send: " + StringFunctions.ConvertBytesToHexString(dataToSend));
            byte[] responseData = _currentProtocol.SendRead(dataToSend);
            _logger.Info("Read: " + StringFunctions.ConvertBytesToHexString(responseData));
            return responseData;
        }

        public byte[] Read()
        {
            return _currentProtocol.Read();
        }

        public void Send(byte[] dataToSend)
        {
            _currentProtocol.Send(dataToSend);
        }

        public void PurgeRX()
        {
        }

        public delegate void ReadHandlerDelegate(HidReport report);
    }
}
