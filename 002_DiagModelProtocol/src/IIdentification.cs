using System.Collections.Generic;
using System.Data;
using DiagnoseFramework;

namespace DiagModel.Protocol
{
    /// <summary>
    /// Identifies a control unit: its identification and information tables, the engine type,
    /// the VIN and the units on a BMW D-CAN bus.
    /// </summary>
    public interface IIdentification
    {
        void PopulateInitialResults(List<byte[]> initialData);
        string[,] RequestIdentification();
        string[,] RequestInformation();
        DataTable RequestInformationTable();
        int DeterminePorscheEngineType();
        string FindBMWVin();
        ControlModuleID[] DiscoverModulesBmwdcan();
    }
}
