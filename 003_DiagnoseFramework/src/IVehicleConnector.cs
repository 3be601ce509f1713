using System.Collections.Generic;

namespace DiagnoseFramework
{
    /// <summary>
    /// A diagnostic cable as the diagnostic processes and the flash engine drive it: detect and
    /// check the cable, configure the link protocol, then send requests and read replies.
    /// </summary>
    public interface IVehicleConnector
    {
        string IsDevicePresent();
        bool IsInBootloader();
        bool IsValid();
        string ReportFirmwareVersion();
        string ReportSerialNumber();
        bool ReportExternalPowerStatus();
        double CurrentVoltage();
        void SetProtocolConfig(ProtocolConfig protocolConfig);
        bool Initialize(CommandContainer[] initialCommand);
        byte[] SendRead(byte[] dataToSend);
        List<byte[]> SendRead(List<byte[]> dataToSend);
        byte[] Read();
        void Send(byte[] dataToSend);
        void PurgeRX();
        void Disconnect();
        ControlModuleID[] DiscoverModulesBMWDCAN();
    }
}
