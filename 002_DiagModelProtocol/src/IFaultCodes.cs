using System.Collections.Generic;
using DiagnoseFramework;

namespace DiagModel.Protocol
{
    /// <summary>
    /// Reads, decodes and erases the fault codes of a control unit.
    /// </summary>
    public interface IFaultCodes
    {
        List<FaultCode> RequestFaultCodesWithStatus(bool shadow);
        FaultCode[] RequestFaultCodes(bool shadow, bool clearCodes);
        FaultCode[] RequestFaultCodesWithData(byte[] faultData, bool shadow);
        bool EraseFaultCodes(bool shadow);
        bool ValidateResponse(IVehicleConnector conn, byte[] dataSent, byte[] dataRecv);
    }
}
