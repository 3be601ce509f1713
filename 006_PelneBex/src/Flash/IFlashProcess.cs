using System.Collections.Generic;

namespace Flash
{
    /// <summary>
    /// Reading and programming one kind of ECU over the cable. Flash picks the implementation from
    /// the detected ECU type.
    /// </summary>
    public interface IFlashProcess
    {
        bool Connect();
        void ReadECUParameters();
        bool PrepareReadFlash();
        bool ReadECUFlashMemory();
        void ResetECU();
        bool ConfirmECUParameters(FlashReadData flashReadData);
        double GetECUVoltage();
        bool PrepareForWrite();
        bool WriteFlash(byte[] data);
        bool WriteFlashByPAF(List<IPAFCommand> instructionList, int transferSize);
        bool WriteFlashWithProcessor(byte[] processorData, byte[] data);
        bool WriteChanges(List<EcuParameter> changeParameters);
    }
}
