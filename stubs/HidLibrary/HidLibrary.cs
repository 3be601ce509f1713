// A small replacement for the HidLibrary package, with only the members VciNet calls. There is no
// USB here: the one device it can find is the stand-in VCI cable (VciCable.cs), present only when
// the PELNE_STANDIN_ECU setting names an ECU description that holds a <Vci> section.
using System.Collections.Generic;
using StandInEcu;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate()
        {
            Ecu ecu = Ecu.FromSetting();
            if (ecu != null && ecu.Description.Element("Vci") != null)
            {
                yield return new HidDevice(VciCable.For(ecu));
            }
        }
    }

    public class HidDeviceAttributes
    {
        public int VendorId { get; internal set; }
        public int ProductId { get; internal set; }
    }

    /// <summary>
    /// One opened device. Reports carry the report id in byte 0; a read returns one 65-byte input
    /// report, or NoDataRead at once when the device has nothing to send.
    /// </summary>
    public class HidDevice
    {
        private readonly VciCable _cable;

        internal HidDevice(VciCable cable)
        {
            _cable = cable;
            Attributes = new HidDeviceAttributes { VendorId = VciCable.VendorId, ProductId = cable.ProductId };
        }

        public HidDeviceAttributes Attributes { get; private set; }
        public bool MonitorDeviceEvents { get; set; }
        public bool IsOpen { get; private set; }

        public void OpenDevice()
        {
            IsOpen = true;
        }

        public void CloseDevice()
        {
            IsOpen = false;
        }

        public HidDeviceData Read()
        {
            byte[] report = IsOpen ? _cable.Read() : null;
            return new HidDeviceData(report, report != null ? HidDeviceData.ReadStatus.Success
                : IsOpen ? HidDeviceData.ReadStatus.NoDataRead : HidDeviceData.ReadStatus.NotConnected);
        }

        public bool Write(byte[] data)
        {
            return IsOpen && _cable.Write(data);
        }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success,
            NoDataRead,
            NotConnected
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data ?? new byte[0];
            Status = status;
        }

        public byte[] Data { get; private set; }
        public ReadStatus Status { get; private set; }
    }

    public class HidReport
    {
    }
}
